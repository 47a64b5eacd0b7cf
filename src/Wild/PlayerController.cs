/*
 * Sets up the local player and keeps its state in step with the network. Init wires the head,
 * hands, optional devices, settings, avatar, focus and tool data into shared serializer objects,
 * registers named interfaces with the WildspaceController singleton, and subscribes handlers on
 * port.msg. Changes are written into long-lived serializer fields and pushed through
 * playerOutput.UpdateData under short keys such as "Gs", "A", "N", "C", "P", "Pr" and "F". Update
 * republishes platform, name and colour every frame, and OnDestroy removes the interfaces and most
 * handlers that Init added. Subclasses supply pose handling and presence changes. Static helpers
 * keep per-user flags in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvofen;
using Port;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using UnityEngine.Rendering.Universal;
using static Wild.VR;
using DeviceType = Wild.VR.DeviceType;

namespace Wild
{
    /// <summary>
    /// Init fetches both of these with GetComponent and calls Init on them with no null check, so
    /// Unity must add them alongside this component.
    /// </summary>
    [RequireComponent(
        typeof(PortfolioController),
        typeof(QuickAccessController)
        )]
    public abstract class PlayerController : WildspaceComponent, IPersonView, IView, IPersonController, IController
    {
        /// <summary>
        /// Raised by OnSpaceSwitch after primaryRoom is updated; oldRoom is null on the first
        /// switch because primaryRoom starts unset.
        /// </summary>
        public delegate void RoomSwitchAction(RoomController oldRoom, RoomController newRoom);
        public delegate void ShowCentralMenuAction(bool show);

        [Header("References")]
        public HeadController head;
        public HandsController hands;
        public MrController mrCamera;
        public HeadMotor motor;
        public PresentationMode presentation;
        public ToolControllerManager toolManager;
        public PeopleMoverController peopleMover;

        /// <summary>
        /// Follows whatever room the head is in now, while primaryRoom changes only in
        /// OnSpaceSwitch; it may be null before the first switch, which is why isInWelcomeSpace
        /// checks it.
        /// </summary>
        public RoomController room => head.room;
        public RoomController primaryRoom { get; private set; }
        public event RoomSwitchAction OnRoomSwitch;
        public event ShowCentralMenuAction OnShowCentralMenu;

        public PeopleMoverReceiver peopleMoverReciever { get; private set; }
        public PortalController portal { get; private set; }
        public QuickAccessController quickAccess { get; private set; }
        public AxisConstraints axis { get; private set; }
        public PortfolioController portfolio { get; private set; }
        public AvatarCustomizationController avatarCustomizationController { get; private set; }
        public CentralMenuController centralMenuController { get; private set; }

        private GeneralSettingsController generalSettingsController = new GeneralSettingsController();
        private GeneralSettingsSerializer generalSettingsSerializer = new GeneralSettingsSerializer();
        private GrabSettingsController grabSettingsController = new GrabSettingsController();
        private GrabParamsController grabParamsController = new GrabParamsController();
        private PeopleListView peopleListView = new PeopleListView();
        /// <summary>
        /// Values stored by SaveToolData are held as object and live only as long as this
        /// component, so they are kept across tool switches but are never saved.
        /// </summary>
        private Dictionary<string, object> persistentToolData = new Dictionary<string, object>();

        /// <summary>
        /// True while igloo mode is on; UpdatePlatform then reports the GHOST platform mode instead
        /// of the global one.
        /// </summary>
        private bool isGhost = false;
        private IglooCameraCreator iglooCameraCreator;
        private IglooCamera iglooCam;
        private LegacyAvatarDescSerializer legacyAvatarDescSerializer;
        private CustomAvatarDescSerializer customAvatarDescSerializer;
        [NonSerialized]
        internal AvatarDescription customAvatarDesc;
        private AvatarCustomizationUI avatarCustomizationUI;
        /// <summary>
        /// Flipped by the P key in igloo mode and applied to each igloo camera, including cameras
        /// created after the toggle.
        /// </summary>
        private bool iglooPPEnabled = true;
        private bool hasFeatureAvatars;

        public Tool.Mode toolMode { get; private set; }

        /// <summary>
        /// Any device other than Hand1, Head included, gets the second hand's cursor.
        /// </summary>
        public CursorController GetCursor(DeviceType hand)
        {
            if (hand == DeviceType.Hand1)
            {
                return hands.hand1.tool.rootCursor;
            }
            else
            {
                return hands.hand2.tool.rootCursor;
            }
        }

        public bool inDesktopMode => motor.running;
        /// <summary>
        /// An Id of "-" or an empty Id counts as not logged in.
        /// </summary>
        public bool isLoggedIn => (Id != "-") && (Id != "");

        public bool isInWelcomeSpace => (room != null) && room.space.isWelcomeSpace;


        // state
        public string username { get; private set; }

        public string Id { get; private set; }

        /// <summary>
        /// Setting the same value does nothing. Any change is passed to the central menu, if there
        /// is one, and reruns UpdateAvatarAppearance, which may also save the avatar code to the
        /// cloud.
        /// </summary>
        public bool HasFeatureAvatars
        {
            set
            {
                if (hasFeatureAvatars == value)
                    return;

                hasFeatureAvatars = value;

                if (centralMenuController != null)
                {
                    centralMenuController.HasAvatarFeature = HasFeatureAvatars;
                }

                UpdateAvatarAppearance();
            }
            get => hasFeatureAvatars;
        }

        public SkillRegistry skills { get; private set; }

        /// <summary>
        /// OnTeamChangeRequested checks the new team for this feature key to set HasFeatureAvatars.
        /// </summary>
        public static string AvatarFeature = "f.avatars";
        public IPlayerOutput GetOutput() => playerOutput;

        public virtual string InputRoute => "ws_input_";

        public enum Presence { None, Desktop, VR, AR };
        /// <summary>
        /// Changed only through SetPresence; OnNewDesktopPoses uses it to drop desktop poses
        /// outside Desktop presence.
        /// </summary>
        protected Presence presenceState = Presence.None;

        /// <summary>
        /// Read in OnDestroy: when set, every tooltip flag for the user is cleared and known skills
        /// are reset as the app exits.
        /// </summary>
        private static ConfigBool configResetTooltips =
            Config.RegisterBool("Config.PlayerPrefs.ResetTooltipsOnExit",
                    false, "Reset Tooltips when exiting the app.");

        /// <summary>
        /// Custom avatars are used only when both this setting and HasFeatureAvatars are true;
        /// otherwise the legacy avatar is published.
        /// </summary>
        private static ConfigBool configEnableCustomAvatar =
            Config.RegisterBool("Config.Avatar.CustomAvatar",
                    true, "Use new custom avatars.");

        // derived from other behaviours
        public GrabParamsView GrabParams => grabParamsController;

        /// <summary>
        /// Points each grab parameter at the live setting it mirrors. Call this after Init, because
        /// Init replaces grabSettingsController with a new instance, and views bound earlier would
        /// still point at the replaced one.
        /// </summary>
        public void BindGrabSettings()
        {
            grabParamsController.UnitsView = generalSettingsController.units;
            grabParamsController.GridSizeIndexView = grabSettingsController.gridSnapping;
            grabParamsController.GridAngleIndexView = grabSettingsController.rotationSnapping;
            grabParamsController.KeepUprightView = grabSettingsController.stayUpRight;
            grabParamsController.SurfaceSnapView = grabSettingsController.surfaceSnap;
            grabParamsController.AxisAlignView = grabSettingsController.axisAlign;
        }

        /// <summary>
        /// Clears every view that BindGrabSettings set, so grabParamsController stops following the
        /// settings.
        /// </summary>
        public void UnbindGrabSettings()
        {
            grabParamsController.UnitsView = null;
            grabParamsController.GridSizeIndexView = null;
            grabParamsController.GridAngleIndexView = null;
            grabParamsController.KeepUprightView = null;
            grabParamsController.SurfaceSnapView = null;
            grabParamsController.AxisAlignView = null;
        }

        // reexports
        public Port.Units CurrentUnits =>
            generalSettingsController.GetCurrentUnit();

        public GeneralSettings.Handedness CurrentHandedness =>
            generalSettingsController.GetCurrentHandedness();

        /// <summary>
        /// Order matters here. Id and name come first because message names and the person lookup
        /// use Id. The avatar description must exist before UpdateAvatarAppearance and
        /// AvatarCustomizationUI use it. peopleListView must be registered and initialised before
        /// the person lookup.
        /// </summary>
        public virtual void Init()
        {
            // initialize fields
            this.Id = this.port.deviceid;
            // Id also prefixes the focus and action message names registered further down, so each
            // player receives only its own.
            this.skills = new SkillRegistry(port);

            // must do username manually as I am handling it
            this.SetName(port.GetMyPerson().Name.First);

            // Guests get three random palette colours; other users get the colours on their
            // account.
            if (this.port.user.isGuest)
                this.SetRandomColor();
            else
                this.SetColor(this.port.user.colors);

            // Publishes the name and colours set just above under "N" and "C".
            UpdateNetworkNameAndColor();

            // initialize each type of device
            this.head.Init(this);
            this.hands.Init(this);

            // motor, mrCamera, presentation and the people mover receiver are optional and are
            // skipped when absent. head and hands are required.
            if (this.motor != null)
                this.motor.Init(this);

            if (this.mrCamera != null)
                this.mrCamera.Init(this);

            if (this.presentation != null)
                this.presentation.Init(this);

            this.peopleMoverReciever = GetComponent<PeopleMoverReceiver>();
            if (this.peopleMoverReciever != null)
                this.peopleMoverReciever.Init(this);

            // settings & controllers
            this.generalSettingsController.Init();
            // Each setting is subscribed and then its handler is called once with the current
            // value, so the shared "Gs" serializer holds real values from the start and not only
            // after the first change.
            this.generalSettingsController.showCentralMenu.OnChanged += ShowCentralMenuOnChanged;
            this.generalSettingsController.handedness.OnChanged += HandednessOnChanged;
            this.HandednessOnChanged(this.generalSettingsController.handedness.Value);
            this.generalSettingsController.units.OnChanged += UnitsOnChanged;
            this.UnitsOnChanged(this.generalSettingsController.units.Value);
            this.ShowCentralMenuOnChanged(this.generalSettingsController.showCentralMenu.Value);
            this.generalSettingsController.version.OnChanged += VersionOnChanged;
            this.generalSettingsController.showTooltips.OnChanged += ShowTooltipsOnChanged;
            this.ShowTooltipsOnChanged(this.generalSettingsController.showTooltips.Value);
            // The version shown comes from Application.version, not from the stored setting's
            // value.
            this.VersionOnChanged(Application.version);

            Singleton<WildspaceController>.Instance.RegisterInterface("UGS", this.generalSettingsController);

            this.toolManager.Init(this);
            // Needs toolManager to be initialised first. It puts the idle tool on Hand2 and the
            // desktop tool on the head.
            this.SelectDefaultTool();

            // The portal is looked up among child objects and used with no null check, so the
            // player hierarchy must contain one.
            this.portal = GetComponentInChildren<PortalController>();
            this.portal.Init(this);

            // Set the avatar description based on whether or not they can currently be edited.
            InitAvatarDescription();
            UpdateAvatarAppearance();

            avatarCustomizationUI = new AvatarCustomizationUI(customAvatarDesc);
            // Edits made in the customisation UI change customAvatarDesc and then republish the
            // appearance through this handler.
            avatarCustomizationUI.OnUpdated += this.UpdateAvatarAppearance;
            Singleton<WildspaceController>.Instance.RegisterInterface("AVUI", avatarCustomizationUI);

            this.portfolio = GetComponent<PortfolioController>();
            this.portfolio.Init(this);

            avatarCustomizationController = GetComponent<AvatarCustomizationController>();
            // These two controllers are optional; the null-conditional calls skip them when the
            // component is missing.
            avatarCustomizationController?.Init(this);

            centralMenuController = GetComponent<CentralMenuController>();
            centralMenuController?.Init(this);

            // Replaces the instance created by the field initializer, so any reference taken to
            // the old one before Init is stale.
            this.grabSettingsController = new GrabSettingsController();
            this.grabSettingsController.Init(this);

            Singleton<WildspaceController>.Instance.RegisterInterface("UGRS", this.grabSettingsController);

            // peopleListView needs to be added before setting up buttons
            Singleton<WildspaceController>.Instance.RegisterInterface("PEOPLE", peopleListView);
            this.peopleListView.Init();
            // The player's own entry in the people list backs the explicit IPersonView members. If
            // the lookup fails, only an error is logged and those members return null.
            if (!peopleListView.TryGetPerson(Id, out this.myPersonView))
            {
                Debug.LogError("Couldn't get " + Id + " from the IPeopleListView", this);
            }

            Singleton<WildspaceController>.Instance.RegisterInterface("SELF", this);

            this.quickAccess = GetComponent<QuickAccessController>();
            this.quickAccess.Init(this);

            this.axis = this.gameObject.GetComponent<AxisConstraints>();

            // init player input
            if (this.peopleMover != null)
                this.peopleMover.Init(this);

            // register callbacks for network messages
            this.port.msg.Add<DevicesEvent>("ws_ds_", this.OnNewPoses);
            this.port.msg.Add<Vector3>("ws_pm_", this.OnPlayerMove);

            this.port.msg.Add<SpaceController>("ws_SpCreated", this.OnSpaceCreated);
            this.port.msg.Add<string>("ws_SpSwitch", this.OnSpaceSwitch);
            this.port.msg.Add<bool>("ws_SpaceP", this.OnNewSpacePermissions);
            this.port.msg.Add<User>("_userupd", this.OnUserUpdated);
            this.port.msg.Add<DirectMessage>("_dmsg", OnDirectMessage);

            // for implementing things like focus requests for peripherals
            this.port.msg.Add<string>(Id + "_af", this.AddFocus);
            this.port.msg.Add<string>(Id + "_rf", this.RemoveFocus);
            this.port.msg.Add<PlayerAction>(Id + "_act", this.DoAction);

            // load keyboard input Events
            this.port.msg.Add<InputEvent>("ws_inputK_", OnKeyboardInput);

            this.port.msg.Add<bool>("ToggleIgloo", OnIglooMode);

            // Head changes to culling mask and skybox are copied onto any igloo cameras.
            head.OnCullingMaskChanged += OnCullingMaskChanged;
            head.OnSkyBoxChanged += OnSkyboxChanged;

            // Set correct mouse locking
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;

            port.OnTeamChangeRequested += OnTeamChangeRequested;
        }

        private void OnTeamChangeRequested(TeamChangeResponse response)
        {
            // A response with no team leaves the avatar feature flag as it was.
            if (response.team != null)
                HasFeatureAvatars = response.team.HasFeature(AvatarFeature);
        }

        /// <summary>
        /// Each settings handler writes its one field into the shared generalSettingsSerializer and
        /// republishes the whole object under "Gs", so every update carries all five settings.
        /// </summary>
        private void ShowCentralMenuOnChanged(bool dataValue)
        {
            this.generalSettingsSerializer.showcm = dataValue;
            this.playerOutput.UpdateData("Gs", this.generalSettingsSerializer);

            OnShowCentralMenu?.Invoke(dataValue);
        }

        private void HandednessOnChanged(uint dataValue)
        {
            this.generalSettingsSerializer.handedness = (int)dataValue;
            this.playerOutput.UpdateData("Gs", this.generalSettingsSerializer);
            // Tools are refreshed so that a handedness change takes effect at once.
            this.toolManager.RefreshHandedness();
        }

        private void UnitsOnChanged(uint dataValue)
        {
            this.generalSettingsSerializer.units = (int)dataValue;
            this.playerOutput.UpdateData("Gs", this.generalSettingsSerializer);
            // The unit choice is also pushed into the current workspace when there is one.
            if (Singleton<WildspaceController>.Instance.spacesController.currentWorkspace != null)
                Singleton<WildspaceController>.Instance.spacesController.currentWorkspace.units.unitType = this.CurrentUnits;
        }

        private void VersionOnChanged(string dataValue)
        {
            // Prefixes the raw version; for example "2.4" is published as "version 2.4".
            this.generalSettingsSerializer.version = $"version {dataValue}";
            this.playerOutput.UpdateData("Gs", this.generalSettingsSerializer);
        }

        private void ShowTooltipsOnChanged(bool dataValue)
        {
            this.generalSettingsSerializer.showtt = dataValue;
            this.playerOutput.UpdateData("Gs", this.generalSettingsSerializer);
        }

        /// <summary>
        /// Builds customAvatarDesc from the user's stored avatar code. With no stored code, every
        /// part and colour index is set to 1 and code is left as the AvatarDescription constructor
        /// sets it. Otherwise the stored code is parsed and also kept as the description's code.
        /// </summary>
        private void InitAvatarDescription()
        {
            customAvatarDescSerializer = new CustomAvatarDescSerializer();

            if (string.IsNullOrEmpty(port.user.avatarDescription))
            {
                customAvatarDesc = new AvatarDescription();

                customAvatarDesc.glasses = "1";
                customAvatarDesc.hair = "1";
                customAvatarDesc.facialHair = "1";
                customAvatarDesc.clothing = "1";
                customAvatarDesc.eyes = "1";
                customAvatarDesc.head = "1";
                customAvatarDesc.mouth = "1";
                customAvatarDesc.brow = "1";
                customAvatarDesc.body = "1";

                customAvatarDesc.mouthColor = 1;
                customAvatarDesc.skinColor = 1;
                customAvatarDesc.hairColor = 1;
                customAvatarDesc.clothingColor = 1;
                customAvatarDesc.glassesColor = 1;
            }
            else
            {
                customAvatarDesc = AvatarDescription.FromCode(port.user.avatarDescription);
                customAvatarDesc.code = port.user.avatarDescription;
            }
        }

        /// <summary>
        /// When both avatar flags are on, the custom code is published under "A" and written back
        /// to the user record on every call. Otherwise a new legacy serializer is published and
        /// nothing is saved.
        /// </summary>
        public void UpdateAvatarAppearance()
        {
            if (hasFeatureAvatars && configEnableCustomAvatar.Value)
            {
                customAvatarDescSerializer.desc = customAvatarDesc.code;
                SetAvatarDescription(customAvatarDescSerializer);
                SaveAvatarDescriptionToCloud(customAvatarDesc.code);
            }
            else
            {
                // Use default legacy avatar
                SetAvatarDescription(new LegacyAvatarDescSerializer());
            }
        }

        private void SaveAvatarDescriptionToCloud(string code)
        {
            var update = new UserUpdate
            {
                avatarDescription = code
            };
            port.UpdateUser(update);
        }

        private void SetAvatarDescription(ISerializer serializer)
        {
            playerOutput.UpdateData("A", serializer);
        }

        void OnKeyboardInput(InputEvent e)
        {
            // Only acts while an igloo camera exists, and the cast relies on the KEYBOARD key
            // check just before it.
            if (iglooCam && e.GetKey() == InputKey.KEYBOARD)
            {
                var kbe = (KeyboardInputEvent)e;
                // A key-down on P toggles igloo post-processing.
                if (kbe.action == InputEvent.Action.Down && kbe.keycode == KeyCode.P)
                {
                    ToggleIglooPP();
                }
            }
        }

        /// <summary>
        /// Flips the shared flag and applies it to each igloo camera that has URP camera data;
        /// cameras without that data are skipped.
        /// </summary>
        void ToggleIglooPP()
        {
            iglooPPEnabled = !iglooPPEnabled;
            iglooCam.ForEachUnityCamera(cam =>
            {
                var data = cam.GetComponent<UniversalAdditionalCameraData>();
                if (data)
                {
                    data.renderPostProcessing = iglooPPEnabled;
                }
            });
        }

        /// <summary>
        /// Mirrors a head skybox change onto each igloo camera that has a Skybox component.
        /// </summary>
        void OnSkyboxChanged(HeadController head, Material mat)
        {
            if (iglooCam)
            {
                iglooCam.ForEachUnityCamera(cam =>
                {
                    var skybox = cam.GetComponent<Skybox>();
                    if (skybox)
                    {
                        skybox.material = mat;
                    }
                });
            }
        }

        /// <summary>
        /// Keeps the igloo cameras' culling mask equal to the head VR camera's mask.
        /// </summary>
        void OnCullingMaskChanged(HeadController head)
        {
            if (iglooCam)
            {
                iglooCam.SetCullingMask((LayerMask)head.vrCamera.cullingMask);
            }
        }

        /// <summary>
        /// Enabling creates the igloo rig, which follows the head, marks the player as a ghost and
        /// counts one more external camera on the motor. Disabling undoes each step and expects a
        /// previous enable to have set iglooCam and iglooCameraCreator. Enables and disables must
        /// pair up, because externalCameras is a counter.
        /// </summary>
        void OnIglooMode(bool enable)
        {
            if (enable)
            {
                var go = Instantiate(WildIglooController.iglooPrefab);
                iglooCameraCreator = go.GetComponent<IglooCameraCreator>();
                iglooCameraCreator.followTransform = head.transform;
                // The handler is attached before the object is activated, so a camera the creator
                // produces on activation is not missed.
                iglooCameraCreator.OnNewCamera += OnNewIglooCamera;
                go.SetActive(true);
                isGhost = true;
                motor.externalCameras++;
            }
            else
            {
                iglooCam.ForEachUnityCamera(cam => head.RemoveAlternateCamera(cam));
                motor.externalCameras--;
                isGhost = false;
                iglooCameraCreator.OnNewCamera -= OnNewIglooCamera;
                iglooCameraCreator.DestroyCamera();
                Destroy(iglooCameraCreator.gameObject);
            }
        }

        /// <summary>
        /// Stores the camera but waits for OnCamerasCreated before setting up its Unity cameras.
        /// </summary>
        void OnNewIglooCamera(IglooCamera iglooCam)
        {
            this.iglooCam = iglooCam;
            iglooCam.OnCamerasCreated += SetupIglooCameras;
        }

        /// <summary>
        /// Copies the head VR camera's culling mask and skybox material onto each igloo camera,
        /// registers each as an alternate head camera that matches post-processing, and applies the
        /// current post-processing flag. It expects a Skybox on the head camera and URP camera data
        /// on each igloo camera.
        /// </summary>
        void SetupIglooCameras(IglooCamera iglooCam)
        {
            int cullingMask = head.vrCamera.cullingMask;
            var skybox = head.vrCamera.GetComponent<Skybox>();
            var skyboxMat = skybox.material;
            iglooCam.ForEachUnityCamera(cam =>
                {
                    cam.gameObject.AddComponent<Skybox>().material = skyboxMat;
                    cam.cullingMask = cullingMask;
                    head.AddAlternateCamera(cam, HeadController.AlternateCameraFlags.MatchPostProcessing);
                    cam.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing = iglooPPEnabled;
                });
        }

        /// <summary>
        /// Virtual so subclasses can choose other defaults; also called when edit permission is
        /// lost.
        /// </summary>
        protected virtual void SelectDefaultTool()
        {
            toolManager.SelectToolHead(Tool.Type.IDLE, DeviceType.Hand2);
            toolManager.SelectTool(Tool.Type.DESKTOP, DeviceType.Head);
        }

        /// <summary>
        /// Reverses Init's interface registrations and network handlers, then destroys the head and
        /// both hand objects. For the MR camera only the component is destroyed, not its
        /// GameObject.
        /// </summary>
        protected virtual void OnDestroy()
        {
            // unregister interface singletons
            Singleton<WildspaceController>.Instance.UnregisterInterface("AVUI");
            Singleton<WildspaceController>.Instance.UnregisterInterface("UGS");
            Singleton<WildspaceController>.Instance.UnregisterInterface("UGRS");
            Singleton<WildspaceController>.Instance.UnregisterInterface("PEOPLE");
            Singleton<WildspaceController>.Instance.UnregisterInterface("SELF");

            // unregister callbacks for network messages
            this.port.msg.Remove<DevicesEvent>("ws_ds_", this.OnNewPoses);
            this.port.msg.Remove<Vector3>("ws_pm_", this.OnPlayerMove);

            this.port.msg.Remove<SpaceController>("ws_SpCreated", this.OnSpaceCreated);
            this.port.msg.Remove<string>("ws_SpSwitch", this.OnSpaceSwitch);
            this.port.msg.Remove<bool>("ws_SpaceP", this.OnNewSpacePermissions);
            this.port.msg.Remove<User>("_userupd", this.OnUserUpdated);
            this.port.msg.Remove<DirectMessage>("_dmsg", this.OnDirectMessage);

            this.port.msg.Remove<bool>("ToggleIgloo", OnIglooMode);
            this.port.msg.Remove<InputEvent>("ws_inputK_", OnKeyboardInput);

            this.peopleListView.OnDestroy();

            // Writes false to every flag that ResetTooltipPlayerPrefs covers, for the current
            // user, and forgets known skills.
            if (configResetTooltips.Value)
            {
                ResetTooltipPlayerPrefs(false, port.userid);
                skills?.ResetKnownSkills();
            }

            this.avatarCustomizationUI.OnUpdated -= this.UpdateAvatarAppearance;

            DestroyImmediate(this.head.gameObject);
            DestroyImmediate(this.hands.hand1.gameObject);
            DestroyImmediate(this.hands.hand2.gameObject);
            if (mrCamera)
            {
                DestroyImmediate(mrCamera);
            }

            port.OnTeamChangeRequested -= OnTeamChangeRequested;
        }

        /// <summary>
        /// Runs every frame, so the platform state and the name and colour serializers are
        /// republished even when nothing called for it.
        /// </summary>
        protected virtual void Update()
        {
            this.UpdatePlatform();
            this.UpdateNetworkNameAndColor();
        }

        /// <summary>
        /// Subclasses turn incoming device poses into local and network state, usually through
        /// UpdatePlayerDevices.
        /// </summary>
        protected abstract void OnNewPoses(DevicesEvent ev);

        /// <summary>
        /// This event fires when the user changes their picture in the settings. 
        /// </summary>
        private void OnUserUpdated(User user)
        {
            // update name
            if (user.isGuest)
                this.SetRandomColor();
            else
                this.SetColor(user.colors);

            // The name is set after the colours so that the single publish below sends both.
            this.SetName(user.name.First);
            this.UpdateNetworkNameAndColor();
        }

        /// <summary>
        /// A null array falls back to random colours. Otherwise each Vec4 is converted and the
        /// serialized list is replaced, so two account colours give a list of exactly two entries.
        /// </summary>
        private void SetColor(Vec4[] colors)
        {
            if (colors == null)
            {
                SetRandomColor();
                return;
            }

            var loaded = new Color[colors.Length];
            this.avatarColorsSr.colors = new System.Collections.Generic.List<ColorSerializer>(colors.Length);

            for (var i = 0; i < colors.Length; i++)
            {
                loaded[i] = PortSdk.PortColor(colors[i]);
                var colorSr = new ColorSerializer();
                colorSr.value = loaded[i];
                this.avatarColorsSr.colors.Add(colorSr);
            }
        }

        /// <summary>
        /// Adds three random palette colours to the list avatarColorsSr already holds; the list is
        /// not cleared first.
        /// </summary>
        private void SetRandomColor()
        {
            for (var i = 0; i < 3; i++)
            {
                var colorSr = new ColorSerializer();
                colorSr.value = this.materialPack.randomPaletteColor;
                this.avatarColorsSr.colors.Add(colorSr);
            }
        }

        /// <summary>
        /// Keeps the local username and the network name serializer in step;
        /// UpdateNetworkNameAndColor sends it.
        /// </summary>
        private void SetName(string newName)
        {
            this.username = newName;
            this.nameSr.value = newName;
        }

        /// <summary>
        /// Asks whatever handles "ws_SpRC_" plus the space id to create this player's room in the
        /// new space.
        /// </summary>
        protected void OnSpaceCreated(SpaceController sc)
        {
            var spaceId = sc.id;

            var req = new RoomCreateRequest(this, spaceId);
            this.port.msg.Send("ws_SpRC_" + spaceId, req);
        }

        void OnSpaceSwitch(string spaceId)
        {
            // Note: This doesn't work (request object get destroyed on read)
            // if we want to set roomcontroller on head (or other objects) here.
            var req = new RoomCreateRequest(this, spaceId);
            // The room is read from req.room straight after Send returns, so this relies on the
            // send filling it in before returning.
            this.port.msg.Send("ws_SpRC_" + spaceId, req);
            var roomCtrl = req.room;

            // If we need to do a ton of things per body part (avatar, etc), we may want to do a per-head update.
            // But for now, since they only control local body parts, it's OK.
            this.head.SpaceJump(roomCtrl);
            this.hands.hand1.SpaceJump(roomCtrl);
            this.hands.hand2.SpaceJump(roomCtrl);
            if (this.mrCamera != null)
                this.mrCamera.SpaceJump(roomCtrl);

            SwitchToRoom(roomCtrl);

            var oldRoom = primaryRoom;
            this.primaryRoom = roomCtrl;
            OnRoomSwitch?.Invoke(oldRoom, roomCtrl);
        }

        /// <summary>
        /// With no room or no space, the tool mode falls back to HomeSpace. Otherwise it takes the
        /// space's mode and gives the space the head camera.
        /// </summary>
        protected virtual void SwitchToRoom(RoomController newRoom)
        {
            var newSpace = newRoom?.space;
            if (newSpace)
            {
                toolMode = newSpace.toolMode;
                newSpace.SetVipCamera(this.head.vrCamera);
            }
            else
            {
                toolMode = Tool.Mode.HomeSpace;
            }
        }

        /// <summary>
        /// Losing edit rights first resets to the default tools. Then each tool that exists gets
        /// the new flag, and the state is published under "Pr".
        /// </summary>
        protected void OnNewSpacePermissions(bool hasEditPermissions)
        {
            // if we no longer have permission to edit, deselect
            if (!hasEditPermissions)
            {
                SelectDefaultTool();
            }

            // update tools' sense of permission for back-end operations
            if (this.head.tool != null)
                this.head.tool.canEdit = hasEditPermissions;

            if (this.hands.hand1.tool != null)
                this.hands.hand1.tool.canEdit = hasEditPermissions;

            if (this.hands.hand2.tool != null)
                this.hands.hand2.tool.canEdit = hasEditPermissions;

            this.permissionsSr.state = hasEditPermissions;
            this.playerOutput.UpdateData("Pr", this.permissionsSr);
        }

        /// <summary>
        /// Each device is copied into its serializer and published under "H", "H1" or "H2", then
        /// applied locally. The MR camera is updated only when the event carries an online extra
        /// device and this player has an MR camera.
        /// </summary>
        protected void UpdatePlayerDevices(DevicesEvent ev)
        {
            this.UpdateSr("H", this.headSr, ev.head);
            this.UpdateSr("H1", this.hand1Sr, ev.hand1);
            this.UpdateSr("H2", this.hand2Sr, ev.hand2);

            // locally update the devices
            this.head.SetDevice(ev.head);
            this.hands.hand1.SetDevice(ev.hand1);
            this.hands.hand2.SetDevice(ev.hand2);
            if (ev.other != null && ev.other.online && this.mrCamera != null)
                this.mrCamera.SetDevice(ev.other);
        }

        /// <summary>
        /// Moves the room by the offset rather than the head, and needs the player to be in a room.
        /// </summary>
        protected virtual void OnPlayerMove(Vector3 offset)
        {
            this.room.Move(offset);
        }

        /// <summary>
        /// Drops desktop poses unless presence is Desktop, so they can't overwrite poses from
        /// another source.
        /// </summary>
        public void OnNewDesktopPoses(DevicesEvent ev)
        {
            // if we're not in desktop mode, we shouldn't be looking at this poses
            if (this.presenceState != Presence.Desktop)
                return;

            this.UpdatePlayerDevices(ev);
        }

        protected abstract void OnPresenceUpdated(Presence presence);

        /// <summary>
        /// Topics other than the three below are ignored.
        /// </summary>
        protected void OnDirectMessage(DirectMessage dm)
        {
            switch (dm.topic)
            {
                case "Pmo_moveP":
                    // receiving command from host and preview it, host is moved by receiver
                    if (this.peopleMoverReciever != null)
                        this.peopleMoverReciever.PreviewCommand(dm.text);
                    break;
                case "Pmo_move":
                    // receives the command from the host and move the host along with its attached peopleMoverReciever
                    if (this.peopleMoverReciever != null)
                        this.peopleMoverReciever.MoveCommand(dm.text);
                    break;
                case "Pmo_gather":
                    // telepot a person to a new space, no animation.
                    TeleportGather(ParseGatherCommand(dm.text));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Pose and destination unpacked from a gather message; an empty targetId means the
        /// workshop.
        /// </summary>
        internal class ParseGatherResults
        {
            public Vector3 position;
            public Quaternion rotation;
            public float scale;
            public string targetId;
        }

        /// <summary>
        /// Sends "ws_forcetel", enters the workshop or the target space, forces a network update,
        /// and then places the head at the gathered pose. An empty targetId is what Gather sends
        /// when the gathering player is in the workshop.
        /// </summary>
        private void TeleportGather(ParseGatherResults results)
        {
            // No remote data solving needed. 
            // Otherwise, might need remote data solving here.
            port.msg.Send("ws_forcetel");
            if (results.targetId == "")
                room.TeleportToWorkshop();
            else
                room.StepInto(results.targetId);

            room.ForceNetworkUpdate();
            room.TeleportHeadToWorld(results.targetId, results.position, results.rotation, results.scale);
        }

        /// <summary>
        /// Only the x component of scale is kept, which pairs with Gather sending lossyScale.x.
        /// </summary>
        private ParseGatherResults ParseGatherCommand(string compressedData)
        {
            var p = new PersonMovingSerializer();
            p.Unflatten(compressedData);

            return new ParseGatherResults
            {
                position = p.currentTransform.position,
                rotation = p.currentTransform.rotation,
                scale = p.currentTransform.scale.x,
                targetId = p.targetId
            };
        }

        /// <summary>
        /// Setting the current presence again does nothing. OnPresenceUpdated runs before
        /// presenceState changes, so an override can still read the old state from the field.
        /// </summary>
        protected void SetPresence(Presence presence)
        {
            if (this.presenceState == presence)
                return;

            // single update state
            this.OnPresenceUpdated(presence);
            this.presenceState = presence;
        }

        private void UpdateNetworkNameAndColor()
        {
            this.playerOutput.UpdateData("N", this.nameSr);
            this.playerOutput.UpdateData("C", this.avatarColorsSr);
        }

        /// <summary>
        /// Ghost mode, which is on during igloo mode, overrides the global platform mode in the
        /// published state.
        /// </summary>
        private void UpdatePlatform()
        {
            if (isGhost)
            {
                this.platformSr.state = (int)WildspaceController.PlatformMode.GHOST;
            }
            else
            {
                this.platformSr.state = (int)WildspaceController.platformMode;
            }
            this.playerOutput.UpdateData("P", this.platformSr);
        }

        /// <summary>
        /// Copies the tracked device's state into the reused serializer, with role sent as an int,
        /// and publishes it under the given key.
        /// </summary>
        protected void UpdateSr(
            string key,
            DeviceSerializer sr,
            ITrackedDevice target)
        {
            sr.online = target.online;
            sr.role = (int)target.role;
            sr.validPose = target.validPose;
            sr.position = target.position;
            sr.rotation = target.rotation;

            this.playerOutput.UpdateData(key, sr);
        }

        /// <summary>
        /// Overwrites any value already stored under the key.
        /// </summary>
        public void SaveToolData<T>(string key, T data)
        {
            persistentToolData[key] = data;
        }

        /// <summary>
        /// Returns defVal for an unknown key. If the stored value is not a T, the cast throws
        /// InvalidCastException.
        /// </summary>
        public T RestoreToolData<T>(string key, T defVal)
        {
            if (persistentToolData.TryGetValue(key, out var val))
            {
                return (T)val;
            }
            return defVal;
        }

        /// <summary>
        /// These serializers are created once and changed in place before each UpdateData call, not
        /// rebuilt each time.
        /// </summary>
        private readonly IPlayerOutput playerOutput = new PlayerOutputPort();
        protected readonly DeviceSerializer headSr = new DeviceSerializer();
        protected readonly DeviceSerializer hand1Sr = new DeviceSerializer();
        protected readonly DeviceSerializer hand2Sr = new DeviceSerializer();
        protected readonly StringSerializer nameSr = new StringSerializer();
        protected readonly AvatarColorSerializer avatarColorsSr = new AvatarColorSerializer();
        protected readonly IntSerializer platformSr = new IntSerializer();
        protected readonly BoolSerializer permissionsSr = new BoolSerializer();

        public void SpawnPortalDebug(string dstSpace)
        {
            // Opens a portal half a unit in front of the head, scaled by the room's x scale; for
            // example, a room scale of 2 places it one unit ahead.
            portal.Show(room.spaceId, dstSpace, head.transform.position + head.transform.forward * 0.5f * room.transform.lossyScale.x);
        }

        public event Action OnRecenter;

        public void Recenter()
        {
            OnRecenter?.Invoke();
        }

        /// <summary>
        /// The focus id list that is published under "F"; its version goes up by one on each add or
        /// remove.
        /// </summary>
        private VersionedStringListSerializer focusListSerializer = new VersionedStringListSerializer();
        /// <summary>
        /// Counts how many times each id has been added, so the same id can be focused from several
        /// places.
        /// </summary>
        private Dictionary<string, int> focusCounts = new Dictionary<string, int>(2);

        /// <summary>
        /// Returns true only when the id is new. Repeated adds just raise its count.
        /// </summary>
        bool IncrementFocus(string id)
        {
            int count;
            if (focusCounts.TryGetValue(id, out count))
            {
                // We already knew the string, so a reference counting op is
                // all that's necessary
                focusCounts[id] = count + 1;
                return false;
            }
            else
            {
                focusCounts[id] = 1;
                return true;
            }
        }

        /// <summary>
        /// Returns true only when the last reference goes. Unknown ids return false and change
        /// nothing.
        /// </summary>
        bool DecrementFocus(string id)
        {
            int count;
            if (focusCounts.TryGetValue(id, out count))
            {
                if (count > 1)
                {
                    focusCounts[id] = count - 1;
                    return false;
                }
                else
                {
                    focusCounts.Remove(id);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Publishes only when the id first appears; for example, adding "x" twice publishes once,
        /// and "x" stays listed until it has been removed twice.
        /// </summary>
        public void AddFocus(string id)
        {
            if (IncrementFocus(id))
            {
                focusListSerializer.strings.Add(id);
                ++focusListSerializer.version;
                playerOutput.UpdateData("F", focusListSerializer);
            }
        }

        /// <summary>
        /// Publishes only when the id's count drops to zero and it leaves the list.
        /// </summary>
        public void RemoveFocus(string id)
        {
            if (DecrementFocus(id))
            {
                focusListSerializer.strings.Remove(id);
                ++focusListSerializer.version;
                playerOutput.UpdateData("F", focusListSerializer);
            }
        }

        /// <summary>
        /// Actions are skipped when the player has no room; actions not listed are ignored.
        /// </summary>
        public void DoAction(PlayerAction action)
        {
            switch (action)
            {
                case PlayerAction.BecomePresenter:
                    room?.StartPresenting(null);
                    break;
                case PlayerAction.StopPresenting:
                    room?.space.StopPresentation();
                    break;
            }
        }

        /// <summary>
        /// Writes the same value to fifteen tooltip flags for the user. The people-tool flag is not
        /// among them.
        /// </summary>
        public static void ResetTooltipPlayerPrefs(bool tooltipsLearned, string userid)
        {
            SetCommentToolLearned(tooltipsLearned, userid);
            SetCameraToolLearned(tooltipsLearned, userid);
            SetToolhandTeleportLearned(tooltipsLearned, userid);
            SetExploreTeleportLearned(tooltipsLearned, userid);
            SetUndoLearned(tooltipsLearned, userid);
            SetRedoLearned(tooltipsLearned, userid);
            SetToolsButtonLearned(tooltipsLearned, userid);
            SetSketchToolLearned(tooltipsLearned, userid);
            SetGroupToolLearned(tooltipsLearned, userid);
            SetPaintToolLearned(tooltipsLearned, userid);
            SetMassToolLearned(tooltipsLearned, userid);
            SetLibraryButtonLearned(tooltipsLearned, userid);
            SetWristTurnGestureLearned(tooltipsLearned, userid);
            SetWristTurnToolGestureLearned(tooltipsLearned, userid);
            SetRecenterLearned(tooltipsLearned, userid);
        }

        public static bool GetSavedShortcutOverlaySettings(string userID)
        {
            // Keys combine a prefix with the user id, so each user on the device has separate
            // values. This setting and push-to-talk default to on when nothing is stored; the
            // learned flags default to false.
            return 0 < PlayerPrefs.GetInt("sos_" + userID, 1);
        }

        public static void SetSavedShortcutOverlaySettings(bool value, string userID)
        {
            PlayerPrefs.SetInt("sos_" + userID, value ? 1 : 0);
        }

        public static bool GetSavedPushTalkSetting(string userId)
        {
            return 0 < PlayerPrefs.GetInt("ptt_" + userId, 1);
        }

        public static void SetSavedPushTalkSetting(bool pttEnabled, string userId)
        {
            PlayerPrefs.SetInt("ptt_" + userId, pttEnabled ? 1 : 0);
        }

        public static bool GetCommentToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("commentToolLearned_" + userId, 0);
        }

        public static void SetCommentToolLearned(bool commentToolLearned, string userId)
        {
            PlayerPrefs.SetInt("commentToolLearned_" + userId, commentToolLearned ? 1 : 0);
        }

        public static bool GetCameraToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("cameraToolLearned_" + userId, 0);
        }

        public static void SetCameraToolLearned(bool cameraToolLearned, string userId)
        {
            PlayerPrefs.SetInt("cameraToolLearned_" + userId, cameraToolLearned ? 1 : 0);
        }

        public static bool GetSketchToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("sketchToolLearned_" + userId, 0);
        }

        public static void SetSketchToolLearned(bool sketchLearned, string userId)
        {
            PlayerPrefs.SetInt("sketchToolLearned_" + userId, sketchLearned ? 1 : 0);
        }

        public static bool GetGroupToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("groupToolLearned_" + userId, 0);
        }

        public static void SetGroupToolLearned(bool groupLearned, string userId)
        {
            PlayerPrefs.SetInt("groupToolLearned_" + userId, groupLearned ? 1 : 0);
        }

        public static bool GetMassToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("massToolLearned_" + userId, 0);
        }

        public static void SetMassToolLearned(bool massLearned, string userId)
        {
            PlayerPrefs.SetInt("massToolLearned_" + userId, massLearned ? 1 : 0);
        }

        public static bool GetPaintToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("paintToolLearned_" + userId, 0);
        }

        public static void SetPaintToolLearned(bool paintLearned, string userId)
        {
            PlayerPrefs.SetInt("paintToolLearned_" + userId, paintLearned ? 1 : 0);
        }

        public static bool GetToolhandTeleportLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("toolhandTeleportLearned_" + userId, 0);
        }

        public static void SetToolhandTeleportLearned(bool teleportLearned, string userId)
        {
            PlayerPrefs.SetInt("toolhandTeleportLearned_" + userId, teleportLearned ? 1 : 0);
        }

        public static bool GetExploreTeleportLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("exploreTeleportLearned_" + userId, 0);
        }

        public static void SetExploreTeleportLearned(bool teleportLearned, string userId)
        {
            PlayerPrefs.SetInt("exploreTeleportLearned_" + userId, teleportLearned ? 1 : 0);
        }
        public static bool GetPeopleToolLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("peopleToolLearned_" + userId, 0);
        }

        public static void SetPeopleToolLearned(bool peopleToolLearned, string userId)
        {
            PlayerPrefs.SetInt("peopleToolLearned_" + userId, peopleToolLearned ? 1 : 0);
        }

        public static bool GetUndoLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("undoLearned_" + userId, 0);
        }

        public static void SetUndoLearned(bool undoLearned, string userId)
        {
            PlayerPrefs.SetInt("undoLearned_" + userId, undoLearned ? 1 : 0);
        }

        public static bool GetRedoLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("redoLearned_" + userId, 0);
        }

        public static void SetRedoLearned(bool redoLearned, string userId)
        {
            PlayerPrefs.SetInt("redoLearned_" + userId, redoLearned ? 1 : 0);
        }

        public static bool GetToolsButtonLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("toolsButtonLearned_" + userId, 0);
        }

        public static void SetToolsButtonLearned(bool toolsLearned, string userId)
        {
            PlayerPrefs.SetInt("toolsButtonLearned_" + userId, toolsLearned ? 1 : 0);
        }

        public static bool GetLibraryButtonLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("libButtonLearned_" + userId, 0);
        }

        public static void SetLibraryButtonLearned(bool libLearned, string userId)
        {
            PlayerPrefs.SetInt("libButtonLearned_" + userId, libLearned ? 1 : 0);
        }

        public static bool GetWristTurnGestureLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("wristTurnLearned_" + userId, 0);
        }

        public static void SetWristTurnGestureLearned(bool wristTurnLearned, string userId)
        {
            PlayerPrefs.SetInt("wristTurnLearned_" + userId, wristTurnLearned ? 1 : 0);
        }

        public static bool GetWristTurnToolGestureLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("wristTurnToolLearned_" + userId, 0);
        }

        public static void SetWristTurnToolGestureLearned(bool wristTurnLearned, string userId)
        {
            PlayerPrefs.SetInt("wristTurnToolLearned_" + userId, wristTurnLearned ? 1 : 0);
        }

        public static bool GetRecenterLearned(string userId)
        {
            return 0 < PlayerPrefs.GetInt("recenterLearned_" + userId, 0);
        }

        public static void SetRecenterLearned(bool recenterLearned, string userId)
        {
            PlayerPrefs.SetInt("recenterLearned_" + userId, recenterLearned ? 1 : 0);
        }

        /// <summary>
        /// These forward to the player's own people-list entry and return null if Init couldn't
        /// find it.
        /// </summary>
        string IPersonView.DeviceId => myPersonView?.DeviceId;
        string IPersonView.FullName => myPersonView?.FullName;
        ITextureView IPersonView.UserIcon => myPersonView?.UserIcon;
        private IPersonView myPersonView;

        /// <summary>
        /// Sends this head's position, rotation and x scale, with "" for the workshop or else the
        /// current space id, so the target device lands where this player is. Then the central menu
        /// is closed.
        /// </summary>
        public void Gather(string deviceId)
        {
            primaryRoom.space.GatherDevice(Id,
            head.gameObject.transform.position,
            head.gameObject.transform.rotation,
            head.gameObject.transform.lossyScale.x,
            deviceId,
            room.inWorkshop ? "" : room.spaceId);

            if (centralMenuController != null)
            {
                centralMenuController.CloseCentralMenu();
            }
        }

        /// <summary>
        /// Same as Gather but asks the space to gather everyone.
        /// </summary>
        public void GatherAll()
        {
            primaryRoom.space.GatherAll(Id,
                 head.gameObject.transform.position,
                 head.gameObject.transform.rotation,
                 head.gameObject.transform.lossyScale.x,
                 room.inWorkshop ? "" : room.spaceId);

            if (centralMenuController != null)
            {
                centralMenuController.CloseCentralMenu();
            }
        }

        /// <summary>
        /// Places this head one target scale in front of the target's head on the horizontal plane,
        /// facing back toward it. For a target at the origin facing +X with scale 1, the goal is
        /// (1,0,0), looking along -X. Nothing happens if the space has no such head.
        /// </summary>
        public void GoTo(string deviceId)
        {
            var dstRoom = primaryRoom;
            if (dstRoom.space.TryGetUserHead(deviceId, out var relSim))
            {
                var sim = relSim.localTransform;
                var goalPos = sim.translation;
                var toTarget = sim.rotation * Vector3.forward;
                // The facing is flattened to the horizontal plane so the goal stays at the
                // target's height whatever its head pitch.
                toTarget.y = 0;
                toTarget = Vector3.Normalize(toTarget);
                var goalPos2 = goalPos + toTarget * sim.scale;
                var goalRot = Quaternion.LookRotation(-toTarget);
                dstRoom.TeleportHeadToLocal(relSim.parentId, goalPos2, goalRot, sim.scale);
            }
        }
    }
}
