/*
 * Holds the program-wide constants and shared static state under Wildspace: string keys for
 * message events, topics, learned skills, saved settings and UI identifiers, and enums for units,
 * modes, priorities and raycast layers. A few helpers in Events send messages by passing one of
 * these keys and a payload to the messaging router reached through the port property. Prefabs are
 * loaded lazily from Unity Resources through LoadResource, which caches each result and keeps a
 * per-prefab not-found flag so a missing asset is looked up and logged only once.
 * ExportRequestParams is a separate mutable request object whose cancellation flag can only be
 * turned on.
 */
using Port;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wild.Assets;
using WildMath;

namespace Wild
{

    /// <summary>
    /// Static-only container; the nested class names below (Progress, Camera) hide same-named outer
    /// types inside this class, so code in Wildspace that needs UnityEngine.Camera must qualify it.
    /// </summary>
    public class Wildspace
    {
        /// <summary>
        /// Never assigned here, so it stays null until some other code sets it; readers must not
        /// assume it is ready during static initialization.
        /// </summary>
        public static SpacesController spaces;

        /// <summary>
        /// Registered once, when Wildspace's static fields are first initialized, with the key
        /// "Feature.Linking" and a default of true.
        /// </summary>
        public static ConfigBool configEnableLinking = Config.RegisterBool("Feature.Linking", true, "Create links when dragging items from the library.");
        /// <summary>
        /// Progress keys; inside Wildspace this nested class hides any outer Progress type, though
        /// ExportRequestParams below is outside Wildspace and is unaffected.
        /// </summary>
        public static class Progress
        {
            public const string ImporterPipeline = "import";
        }

        /// <summary>
        /// Keys recording that a user has learned a tool or gesture; some values differ from their
        /// constant names, so any stored flag depends on the value, not the name.
        /// </summary>
        public static class Skills
        {
            
            public const string commentToolLearned = "commentToolLearned";
            public const string cameraToolLearned = "cameraToolLearned";
            public const string sketchToolLearned = "sketchToolLearned";
            
            public const string groupToolLearned = "groupToolLearned";
            
            public const string massToolLearned = "massToolLearned";
            
            public const string paintToolLearned = "paintToolLearned";
            
            public const string toolhandTeleportLearned = "toolhandTeleportLearned";
            public const string exploreTeleportLearned = "exploreTeleportLearned";
            
            public const string peopleToolLearned = "peopleToolLearned";
            
            public const string undoLearned = "undoLearned";
            public const string redoLearned = "redoLearned";

            public const string toolsButtonLearned = "toolsButtonLearned";
            public const string libraryButtonLearned = "libButtonLearned";

            public const string wristTurnGestureLearned = "wristTurnLearned";
            public const string wristTurnToolGestureLearned = "wristTurnToolLearned";

            public const string recenterLearned = "recenterLearned";

            public const string MeasureTriggerLearned = "measureTriggerLearned";
            public const string MeasureSettingsLearned = "measureSettingsLearned";

            public const string InspectTriggerLearned = "inspecTriggerLearned";
        }

        /// <summary>
        /// Message topic keys; the second adds a path prefix to the same short key as the first.
        /// </summary>
        public static class Topics
        {
            public const string RemoteCommand = "rcmd";
            public const string Device_RemoteCommand = "cmd/rcmd";
        }

        /// <summary>
        /// Event names used as message keys on the port router; senders and listeners must use the
        /// same constant, since a mistyped literal would silently reach no one.
        /// </summary>
        public static class Events
        {
            public const string WindowState = "ws_WindowState";
            public const string SwitchUnitType = "ws_SwitchUnits";
            public const string AddUndoAction = "ws_undoAction";
            public const string UndoHistoryChanged = "ws_undoChange";
            public const string ErrorOnVC = "ws_vcer";
            public const string AddNotification = "ws_AddNote";
            public const string RemoveNotification = "ws_RemNote";
            
            public const string PipeRequest = "ws_preq";
            
            public const string MicrophoneCreated = "ws_mise";
            public const string RequestSetMicrophone = "ws_reqsetmic";
            public const string SetMicGUID = "ws_setmicguid";
            public const string LibraryPathChanged = "ws_libnavteam";
            public const string WalkieLevel = "ws_WalkieLevel_";
            public const string WalkieFrame = "ws_WalkieFrame_";
            public const string WalkieFrameT = "ws_WalkieFrameT_";
            public const string WalkieToggle = "ws_WalkieToggle";
            
            public const string WalkieInfo = "ws_WalkieInfo_";
            public const string ToggleVoice = "ws_voice";
            public const string PushTalkSetting = "ws_pushTalkSetting";
            public const string PushTalkButton = "ws_pushTalkButton";
            public const string WsSpeechUpdate = "ws_SpeechUpdate";
            public const string IntroRequested = "ws_IntroRequested";
            public const string LockScreen = "ws_LockScreen";
            
            public const string ToggleMenuWindow = "ws_showMenu";
            public const string AbilityDestroyed = "ws_abl_dstr";

            public const string ShowUI = "ws_ui_show";
            public const string MouseInView = "ws_mouseinview";
            public const string UsernameUIActive = "ws_userui";
            public const string PasswordUIActive = "ws_passui";

            public const string VRUIInteraction = "ws_vruievent";

            public const string ShowSettings = "ws_show_settings";

            /// <summary>
            /// These two values start with an underscore and lack the ws_ prefix used by most of
            /// the other names here.
            /// </summary>
            public const string MeasureUIEvent = "_mui";
            public const string UIPanelEvent = "_uip";

            public const string Input = "ws_input_";
            public const string KeyboardInput = "ws_inputK_";
            public const string TouchInput = "ws_inputT_";
            public const string Devices = "ws_ds_";
            public const string Rumble = "ws_rumble";
            
            public const string ShowLoginKeyboard = "ws_loginkey";
            public const string ToggleRememberMe = "ws_rememberme";
            public const string SwitchLoginType = "ws_slt";
            
            public const string TriggerEnter = "ws_te_";
            public const string TriggerStay = "ws_ts_";
            public const string TriggerExit = "ws_tx_";
            
            public const string ForcingTeleportToTable = "ws_forceteltable";
            public const string ForcingExitImmersiveMode = "ws_forceworkshop";
            public const string ForcingTeleport = "ws_forcetel";

            public const string PlayerTeleported = "ws_ptel_";
            public const string PlayerMove = "ws_pm_";

            public const string RoomCreateRequest = "ws_SpRC_";
            public const string SpaceJumpedHead = "ws_SpJH_";
            
            public const string RoomCreated = "ws_SpRoomCreated";
            public const string TableSizeUpdated = "ws_Tbsize";
            public const string SelectingTeam = "ws_sTeam";

            public const string TooltipVideoButton = "ws_tooltipvid";

            public const string TogglePortfolio = "ws_portfolio";
            public const string ToggleAvatarCustomization = "ws_ac";
            public const string ToggleCentralMenu = "ws_cm";
            public const string ToggleSettings = "ws_se";
            public const string TogglePeople = "ws_pe";
            public const string ToggleQuickAccess = "ws_quickAccess";

            public const string ErrorDisplayed = "ws_ErrDisp";

            public const string NavBarSuppressed = "ws_NavBarSuppressed";

            public const string SpaceRequestCreate = "ws_SpReqC";
            public const string SpaceRequestSwitch = "ws_SpReqS";
            public const string SpaceRequestExport = "ws_SpReqE";
            public const string SpaceCreated = "ws_SpCreated";
            public const string SpaceLoading = "ws_SpLoading";
            public const string SpaceLoaded = "ws_SpLoaded";
            public const string SpaceSwitch = "ws_SpSwitch";
            public const string SpaceUnloading = "ws_SpUnloading";
            public const string SpaceUnloaded = "ws_SpUnloaded";
            public const string EnterSpace = "ws_EntrSp";

            public const string NewSpacePermissions = "ws_SpaceP";
            
            public const string PersonEnteredSpace = "ws_PEnter";
            public const string PersonExitedSpace = "ws_PExit";
            
            public const string LayerJumped = "ws_Lj_";
            public const string LayerDestroyed = "ws_Ld";
            
            public const string PortalOpen = "ws_PoO_";
            public const string PortalRequest = "ws_PoR_";
            public const string PortalClose = "ws_PoC_";
            
            public const string UndoActionAdded = "ws_ActionTrigger";

            public const string TakePhoto = "ws_TakePhoto";
            public const string TriggerPhotoEffect = "ws_PhotoEffect";
            public const string OnPhotoTaken = "ws_PhotoTaken";

            public const string AttachedToolHead = "ws_Attach";
            public const string ShowDefaultCursor = "ws_CursorD";
            public const string ForceCursorState = "ws_CursorState";
            public const string OnQuickAccessOpen = "ws_qa";

            public const string PlayerToolSelected = "ws_ToolSelected";
            public const string LaserPointerToggle = "ws_LaserToggle";
            
            public const string AttachToolSettings = "ws_Attach_ToolSettings";
            
            public const string AddTooltip = "ws_AddTooltip";
            public const string RemoveTooltip = "ws_RemTooltip";
            
            public const string CameraSettings = "ws_CameraSettings";

            public const string ToggleAxisConstraints = "ws_AxisToggle";
            
            public const string GrabberIgnoreSpaceObjects = "ws_GrabIgnore";
            public const string GrabberHandleSpaceObjects = "ws_GrabHandle";

            public const string GrabAddFocus = "ws_GrabAddFocus";
            
            public const string CommentCreated = "ws_CommentCreated";

            public const string SketchStrokeCreated = "ws_SketchStrokeCreated";
            
            public const string GatherRequest = "ws_GatherRequest";
            
            public const string VisToolDisplay = "ws_VisToolDisplay";
            
            public const string SendSpaceMessage = "ws_SpaceMessage_";

            public const string AR_Mode = "ws_Ar_Mode";
            public const string AR_Scale = "ws_Ar_Scale";

            public const string LM_SetMode = "ws_LM_SetMode";
            
            public const string PlayerNotificaion = "ws_Pnot";
            public const string PresentationActive = "ws_PresentationActive";

            public const string RequestLogout = "ws_logout";
            
            public const string ShowSnackbar = "WS_ShowSnackbar";
            
            public const string MetadataFocus = "WS_MetadataFocus";
            public const string ContentFocus = "WS_ContentFocus";
            public const string InspectIdNotSupported = "WS_InspectNotSupported";
            
            public const string RegisterLayerMember = "ws_Layers_RM_";
            public const string UnregisterLayerMember = "ws_Layers_UM_";

            public const string RegisterLayerGroup = "ws_LayerGrp_Reg_";
            public const string UnregisterLayerGroup = "ws_LayerGrp_Unreg_";
            
            public const string RegisterLayerGroupMember = "ws_LayerGrp_RegMember_";
            public const string UnregisterLayerGroupMember = "ws_LayerGrp_UnregMember_";

            public const string RegisterVisNode = "ws_Vis_Reg_";
            public const string UnregisterVisNode = "ws_Vis_Unreg_";
            public const string UpdateVisNode = "ws_Vis_Upd_";
            public const string QueryVisRoots = "ws_Vis_Roots_";
            public const string SetVisNode = "ws_Vis_Set_";

            public const string ToggleIgloo = "ToggleIgloo";
            
            public const string AddFocus = "_af";
            public const string RemoveFocus = "_rf";
            
            public const string Action = "_act";

            /// <summary>
            /// Sends the notification and the abrupt flag together as a two-argument message on
            /// AddNotification, through the global router reached via the port property.
            /// </summary>
            static internal void SendAddNotification(Notification notification, bool abrupt)
            {
                Wildspace.port.msg.Send<Notification, bool>(AddNotification, notification, abrupt);
            }

            /// <summary>
            /// Mirrors SendAddNotification with the same two-argument payload, so a listener can
            /// handle both add and remove with the same parameter types.
            /// </summary>
            static internal void SendRemoveNotification(Notification notification, bool abrupt)
            {
                Wildspace.port.msg.Send<Notification, bool>(RemoveNotification, notification, abrupt);
            }

            /// <summary>
            /// Sends only the space id; this class does no checking of the id.
            /// </summary>
            public static void SendSpaceRequestSwitch(string spaceId)
            {
                Wildspace.port.msg.Send(SpaceRequestSwitch, spaceId);
            }

            /// <summary>
            /// Sends a message with no payload.
            /// </summary>
            public static void SendRequestLogout()
            {
                Wildspace.port.msg.Send(RequestLogout);
            }

            /// <summary>
            /// Unlike the helpers above, uses the router the caller passes in rather than the
            /// global port, so the action goes to whichever router the caller owns.
            /// </summary>
            public static void SendUndoRedoAction(Port.Msg.Router msg, UndoRedoAction action)
            {
                msg.Send(Wildspace.Events.AddUndoAction, action);
            }

            /// <summary>
            /// Nested in Events, so inside Events the name Debug means this class, and logging
            /// calls written there would need UnityEngine.Debug spelled out.
            /// </summary>
            public static class Debug
            {
                public const string FrameSpaceCapture = "dbg_frame_capture";
            }
        }

        /// <summary>
        /// Identifier strings for three XR runtimes' display and input subsystems and for three
        /// headset models, grouped by the property they are compared against.
        /// </summary>
        internal static class SystemStrings
        {
            public const string OpenVR_XRDisplaySubsystem = "OpenVR Display";
            public const string Oculus_XRDisplaySubsystem = "oculus display";
            public const string PicoXR_XRDisplaySubsystem = "PicoXR Display";
            
            public const string OpenVR_XRInputSubsystem = "OpenVR Input";
            public const string Oculus_XRInputSubsystem = "oculus input";
            public const string PicoXR_XRInputSubsystem = "PicoXR Input";

            public const string PicoNeo2_SystemInfoDeviceModel = "Pico Pico Neo 2"; // SystemInfo.deviceModel
            public const string OculusQuest_SystemInfoDeviceModel = "Oculus Quest"; // SystemInfo.deviceModel
            public const string OculusQuest2_SystemInfoDeviceModel = "Oculus Quest 2"; // SystemInfo.deviceModel
        }
        
        /// <summary>
        /// Categories of visible content; Generic is the last member, for content not covered by
        /// the specific kinds.
        /// </summary>
        public enum VisibilityClass
        {
            PropWithLayers,
            PropWithoutLayers,
            Image,
            Video,
            Group,
            Mass,
            Sketch,
            Browser,
            Comment,
            Measures,
            Frames,
            Material,
            Generic
        }

        /// <summary>
        /// Each Trail is built from a single path segment and created once as a shared static
        /// instance.
        /// </summary>
        public static class VisibilityNodes
        {
            public static readonly Trail masses = new Trail(new string[] {"_masses_"});
            public static readonly Trail sketches = new Trail(new string[] {"_sketches_"});
            public static readonly Trail comments = new Trail(new string[] {"_comments_"});
            public static readonly Trail cameras = new Trail(new string[] {"_cameras_"});
            public static readonly Trail images = new Trail(new string[] {"_images_"});
            public static readonly Trail measures = new Trail(new string[] {"_measures_"});
        }

        /// <summary>
        /// Storage key names; InvalidString is a single dash, available as a placeholder value, and
        /// Collider_deprecated is kept alongside the newer Colliders key.
        /// </summary>
        public static class Keys
        {
            public const string platform = "Wild_Platform";
            public const string lastSpace = "Wild_LastSpace";
            public const string lastUserId = "Wild_LastUser";
            public const string InvalidString = "-";
            public const string Colliders = "colliders";
            public const string Collider_deprecated = "Wild_Col";

            public const string pushToTalkSetting = "ptt";
            public const string shortcutOverlaySetting = "sos";
        }
    
        /// <summary>
        /// Short view-controller ids; PaintUIView and SketchUIView have the same values as
        /// Interfaces.Paint and Interfaces.Sketch.
        /// </summary>
        public static class VCIds
        {
            public const string UIPanel = "UIP";
            public const string UIPanelTool = "UIPT";
            public const string MeasureToolSettings = "MTS";
            public const string AvatarEditorUIView = "AED";
            public const string SettingsUIView = "VRS";
            public const string CollaboratorsUIView = "VRC";
            public const string CentralMenuUIView = "CM";
            public const string GrabSettingsUIView = "GS";
            public const string PaintUIView = "PA";
            public const string SketchUIView = "SK";
            public const string ToursUIView = "TO";
        }
        
        /// <summary>
        /// Keys for restoring user settings; gts_showpaint's value lacks the "show" part that its
        /// neighbours carry.
        /// </summary>
        public static class RestoreKeys
        {
            public const string GeneralSettingsHideCM = "GeneralSettings_HideCM";
            public const string gts_hidetips = "gts_hidetips";
            public const string gts_handedness = "gts_handedness";
            public const string gts_units = "gts_units";
            public const string gts_snapping = "gts_snapping";

            public const string gts_rotationsnapping = "gts_rotationsnapping";
            public const string gts_surfacesnap = "gts_surfacesnap";

            public const string gts_stayupright = "gts_stayupright";
            public const string gts_axisalign = "gts_axisalign";
            
            public const string gts_showcamera = "gts_showcamera";
            public const string gts_showgrab = "gts_showgrab";
            public const string gts_showmass = "gts_showmass";
            public const string gts_showmeasure = "gts_showmeasure";
            public const string gts_showpaint = "gts_paint";
            public const string gts_showsketch = "gts_showsketch";
            public const string gts_sketchmode = "gts_sketchmode";
        }

        /// <summary>
        /// Interface names; Self is the only entry that is not a feature area.
        /// </summary>
        public static class Interfaces
        {
            public const string Self = "SELF";
            public const string AvatarUI = "AVUI";
            public const string AudioSettings = "AUDS";
            public const string UserGeneralSettings = "UGS";
            public const string UserGrabSettings = "UGRS";
            public const string Measure = "ME";
            public const string Paint = "PA";
            public const string Sketch = "SK";
            public const string Tours = "TO";
            public const string People = "PEOPLE";
        }
        
        /// <summary>
        /// Unknown is the first member and so the value of an uninitialized field.
        /// </summary>
        public enum TourButtonState
        {
            Unknown,
            Start,
            Join,
            End
        }

        /// <summary>
        /// Priority levels spaced 0, 50 and 100, which leaves room for values in between.
        /// </summary>
        internal static class NotificationPriority
        {
            public const int Default = 0;
            public const int Med = 50;
            public const int High = 100;
        }
        
        /// <summary>
        /// The first member is named with an underscore and is value 0, so default(Actions) is that
        /// value, not CREATION.
        /// </summary>
        public enum Actions
        {
            _,
            CREATION,
            TRANSFORMATION,
            COLOR,
            VERTICES,
            SETTING,
        }

        /// <summary>
        /// Reads PortSdk.Instance.port on every access instead of caching it, so it always reflects
        /// the current instance.
        /// </summary>
        public static Port.Api port => PortSdk.Instance.port;
        
        /// <summary>
        /// Indexes the first list entry, so it throws ArgumentOutOfRangeException while
        /// materialPacks is empty; at least one pack must be added before it is read.
        /// </summary>
        public static MaterialPack currentMaterials => materialPacks[0];
        
        /// <summary>
        /// Order matters, since currentMaterials reads index 0.
        /// </summary>
        public static List<MaterialPack> materialPacks = new List<MaterialPack>();

        public static FileRegistry fileRegistry { get; set; }

        /// <summary>
        /// Shared static lookups with no locking; Dictionary.Add throws on a duplicate key, while
        /// the indexer overwrites it.
        /// </summary>
        public static Dictionary<string, GameObject> prefabRegistry = new Dictionary<string, GameObject>();
        public static Dictionary<string, object> controllerRegistry = new Dictionary<string, object>();

        public static class Camera
        {
            public const float DefaultFOV = 53.1301f;
        }

        public enum MeasureUnits
        {
            Metric,
            Imperial
        }

        internal static class ForwardRendererIds
        {
            public const int Default = 0;
            public const int SSAO = 1;
        }

        /// <summary>
        /// Public backing field, so code can set or clear the placeholder directly, bypassing the
        /// lazy getter.
        /// </summary>
        public static GameObject _resourceNotFoundObject;
        public static GameObject resourceNotFoundObject
        {
            get
            {
                // Uses Unity's overloaded bool test, which is false both for a null reference and
                // for a destroyed object, so a destroyed placeholder is replaced by a new one
                // here.
                if (!_resourceNotFoundObject)
                {
                    _resourceNotFoundObject = new GameObject("RESOURCE_NOT_FOUND");
                }
                
                return _resourceNotFoundObject;
            }
        }

        /// <summary>
        /// Wraps Resources.Load: it sets the caller's flag to whether the load failed, logs a
        /// warning naming the path, and returns null in that case; the ref flag lets each property
        /// remember the failure.
        /// </summary>
        private static T LoadResource<T>(string name, ref bool resourceNotFound) where T: UnityEngine.Object
        {
            var resource = Resources.Load<T>(name);
            // This comparison uses Unity's equality operator for UnityEngine.Object, so it also
            // treats a destroyed object as missing.
            resourceNotFound = resource == null;
            if (resourceNotFound)
            {
                // Debug here is UnityEngine.Debug, because the nested Debug class sits inside
                // Events and not directly in Wildspace.
                Debug.LogWarning($"Resource '{name}' not found");
                return default;
            }

            return resource;
        }

        /// <summary>
        /// Once true, this stops any further load attempts and warnings for the axis prefab for the
        /// life of the process.
        /// </summary>
        static bool axisPrefabNotFound = false;
        private static GameObject _axisPrefab;
        public static GameObject axisPrefab
        {
            get
            {
                // Loads only when nothing is cached and no earlier load has failed; for example,
                // the first read loads "SpaceObject/Axis", and later reads return the cached
                // object.
                if (!_axisPrefab && !axisPrefabNotFound)
                {
                    _axisPrefab = LoadResource<GameObject>("SpaceObject/Axis", ref axisPrefabNotFound);
                    if (axisPrefabNotFound)
                    {
                        // On failure, the shared placeholder object is stored instead, so this
                        // property does not return null after a failed load, unlike
                        // measurementPrefab.
                        _axisPrefab = resourceNotFoundObject;
                    }
                }
                
                return _axisPrefab;
            }
        }

        /// <summary>
        /// Failure flag for the measurement prefab, used the same way as axisPrefabNotFound.
        /// </summary>
        static bool measurementPrefabNotFound = false;
        private static MeasurementBoxVC _measurementPrefab;
        public static MeasurementBoxVC measurementPrefab
        {
            get
            {
                // Same load-once rule as axisPrefab, but with no placeholder: after a failed load
                // this keeps returning null, so callers must check for it.
                if (!_measurementPrefab && !measurementPrefabNotFound)
                {
                    _measurementPrefab = LoadResource<MeasurementBoxVC>("SpaceObject/Measurement", ref measurementPrefabNotFound);
                }

                return _measurementPrefab;
            }
        }

        /// <summary>
        /// Tool priority levels 0, 1 and 10; Pointer sits well above ToolHead.
        /// </summary>
        internal static class ToolPriority
        {
            public const int Default = 0;
            public const int ToolHead = 1;
            public const int Pointer = 10;
        }

        public enum SketchMode
        {
            Freeform,
            Surface
        }

        /// <summary>
        /// Help video addresses, one per tool, all sharing one base path.
        /// </summary>
        internal static class VideoHelpURLs
        {
            public const string MASSIT_VIDEO_URL = "https://downloads.product.example/product/help/MASSIT";

            public const string GROUP_VIDEO_URL = "https://downloads.product.example/product/help/GROUP";

            public const string CAMERA_VIDEO_URL = "https://downloads.product.example/product/help/CAMERA";

            public const string PAINT_VIDEO_URL = "https://downloads.product.example/product/help/PAINT";

            public const string PORTAL_VIDEO_URL = "https://downloads.product.example/product/help/PORTAL";

        }

        public enum MeasureMode
        {
            FaceToFace,
            NormalToFace,
            Freeform
        }

        /// <summary>
        /// Bit flags meant to be combined with | and tested with &amp;; each named bit is a
        /// distinct power of two except where two names share one.
        /// </summary>
        [System.Flags]
        public enum RaycastMask
        {
            None = 0,
            Touch = 1 << 0,
            /// <summary>
            /// Same bit as Touch, so Cursor and Touch are the same value and cannot be told apart
            /// in a mask.
            /// </summary>
            Cursor = 1 << 0,
            Teleport = 1 << 1,
            Inspect = 1 << 2,
            Measure = 1 << 3,
            SurfaceSketch = 1 << 4,
            SurfaceSnapping = 1 << 5,
            Pointer = 1 << 6,
            /// <summary>
            /// Uses + rather than |, which gives the same result only because the six bits are all
            /// different: 1+2+4+8+16+32 = 63; Pointer (64) is left out.
            /// </summary>
            Default = Touch + Teleport + Inspect + Measure + SurfaceSketch + SurfaceSnapping,
            /// <summary>
            /// Touch plus Pointer gives 1 | 64 = 65.
            /// </summary>
            Device = Touch | Pointer, // what a device's own pointer ray looks for
            /// <summary>
            /// Equal to Touch, value 1, so the Teleport, Inspect and other surface bits are not
            /// included.
            /// </summary>
            Environment = Touch // hovering and grabbing
        }
    }

    /// <summary>
    /// Mutable request object for an export; one instance can be read by several parties to check
    /// whether the export was cancelled.
    /// </summary>
    public class ExportRequestParams
    {
        public string id { get; set; }
        public string name { get; set; }
        public ExportRequestMode mode { get; set; }
        /// <summary>
        /// Has a private setter, so code outside this class can only read it; Cancel is the only
        /// way to change it.
        /// </summary>
        public bool cancelled { get; private set; }
        
        /// <summary>
        /// Public field with no initializer, so it is null until someone assigns it.
        /// </summary>
        public Progress progress;

        /// <summary>
        /// Sets the flag to true; there is no way to reset it, and calling Cancel again changes
        /// nothing.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
        }
    }
}
