// The start scene and what the player carries, as the Unity project set them up: the scene's root objects
// (PortSdk, WildspaceController) with the fields the scene set, and the templates those fields name — GameObjects
// carrying the project's own components that the code looks up. There is no art: meshes, materials, textures and
// sounds stay blank. Templates are kept under an inactive holder, as prefabs are kept out of the scene: they are
// not awake, their copies (Instantiate) are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.Management;
using Wild;
using Wild.ZFBrowser;
using ZenFulcrum.EmbeddedBrowser;
using Object = UnityEngine.Object;

namespace Example
{
    public static class StartScene
    {
        /// <summary>
        /// A property, so every read builds a new mesh: a unit square in the XY plane centred on
        /// the origin, drawn as two triangles.
        /// </summary>
        static Mesh Quad => new Mesh { vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f), new Vector3(.5f, -.5f) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        /// <summary>
        /// DeclaredOnly returns only the fields a class declares itself. That is why Set and Fill
        /// walk BaseType by hand to reach inherited fields, and why Assets sees only the fields T
        /// itself declares.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Used to tell Unity's own types from the project's, which are the only ones filled.
        /// </summary>
        static readonly Assembly engine = typeof(Object).Assembly;
        /// <summary>
        /// Project assigns this, and Template parents every template under it. Project must
        /// therefore run before Load or any template is made, or Template throws on a null holder.
        /// </summary>
        static GameObject holder;

        // the project settings the code reads: layer names, the render pipeline
        public static void Project()
        {
            UnityEngine.StandIn.Layers.Set(8, "BaseSpace");
            UnityEngine.StandIn.Layers.Set(9, "Wall");
            // Layers 10 to 31 get names, 22 in all, up to Unity's last layer, 31.
            for (var i = 10; i < 32; i++) UnityEngine.StandIn.Layers.Set(i, "x" + i); // the layers handed out to spaces
            UnityEngine.StandIn.InputState.DefineAxis("Horizontal", KeyCode.A, KeyCode.D); // the Input Manager's walking axes (KeyboardInputController)
            UnityEngine.StandIn.InputState.DefineAxis("Vertical", KeyCode.S, KeyCode.W);
            UnityEngine.StandIn.InputState.DefineAxis("Horizontal_Arrow", KeyCode.LeftArrow, KeyCode.RightArrow); // the presentation's
            UnityEngine.StandIn.InputState.DefineAxis("Vertical_Arrow", KeyCode.DownArrow, KeyCode.UpArrow); // third-person camera
            UnityEngine.StandIn.InputState.DefineAxis("Depth", KeyCode.Q, KeyCode.E); // (ThirdPersonCamera: turn, raise/lower)
            UnityEngine.StandIn.InputState.DefineMouseAxis("Mouse X", 0, 0.1f); // and its mouse axes (KeyboardInputController, HeadMotor: mouse look)
            UnityEngine.StandIn.InputState.DefineMouseAxis("Mouse Y", 1, 0.1f);
            var pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            pipeline.name = "UniversalRP";
            GraphicsSettings.renderPipelineAsset = pipeline;
            // XR Plug-in Management's loaders, those XRInit looks for (each starts only with its headset connected)
            XRGeneralSettings.Instance.Manager.loaders.Add(ScriptableObject.CreateInstance<Unity.XR.Oculus.OculusLoader>());
            XRGeneralSettings.Instance.Manager.loaders.Add(ScriptableObject.CreateInstance<Unity.XR.OpenVR.OpenVRLoader>());

            holder = new GameObject("Templates");
            // The holder is inactive, so nothing beneath it wakes: components can be added and
            // filled in any order. Only the copies Instantiate makes go active.
            holder.SetActive(false);
            // Removing the handler before adding it keeps exactly one subscription, however often
            // Project runs.
            SceneManager.sceneLoaded -= UpdateScene; // the build's other scene, built as it loads (once, however often the player starts)
            SceneManager.sceneLoaded += UpdateScene;

            // the bundles OnBeforeSceneLoad opens, in StreamingAssets/Bundles
            var bundles = Path.Combine(Application.streamingAssetsPath, "Bundles");
            UnityEngine.StandIn.Assets.RegisterBundle(Path.Combine(bundles, "screen"), "screen", new Dictionary<string, Object>
            {
                ["Assets/WILD/_Wildspace/Assets/UI/ScreenUI/ScreenController.prefab"] = ScreenControllerTemplate(),
            });
            UnityEngine.StandIn.Assets.RegisterBundle(Path.Combine(bundles, WildBundleManager.PlatformBundleName), WildBundleManager.PlatformBundleName,
                new Dictionary<string, Object>
                {
                    [WildIglooController.IglooPrefabAsset] = Template("Igloo", typeof(IglooCameraCreator)), // the Igloo toolkit's rig (WILD_IGLOO): its camera creator
                });
            UnityEngine.StandIn.Assets.RegisterResource("ZFLibraryBrowser", BrowserTemplate());
            UnityEngine.StandIn.Assets.RegisterResource("ZF3DBrowser", Browser3DTemplate());
            UnityEngine.StandIn.Assets.RegisterResource("SpaceObject/Axis", Template("Axis")); // the axis a grab under an axis lock shows (Wildspace.axisPrefab)
            var measurement = Template("Measurement").AddComponent<MeasurementBoxVC>(); // a content's measurement box (Wildspace.measurementPrefab): a distance on each side, its label and its line (DistanceVC.Awake finds them)
            measurement.distanceTemplate = Template("Distance").AddComponent<DistanceVC>();
            // DistanceVC.Awake looks for these two children under the distance template.
            foreach (var part in new[] { typeof(TMPro.TextMeshPro), typeof(Jalvofen.LineObject) }) new GameObject(part.Name, part).transform.SetParent(measurement.distanceTemplate.transform, false);
            UnityEngine.StandIn.Assets.RegisterResource("SpaceObject/Measurement", measurement);
            foreach (var name in new[] { "NormalMapAGToRGB", "MetallicRGlossAToMetallicRoughnessBG", "SpecularRGBGlossAToSpecularGlossRGBA" }) // the material converter's blit materials
                UnityEngine.StandIn.Assets.RegisterResource(name, new Material(Shader.Find("Hidden/" + name)) { name = name });
        }

        // the scene's root objects, awake in the scene's order
        public static void Load()
        {
            var sdk = new GameObject("PortSdk");
            // Both roots stay inactive while their components are added and filled, so no Awake
            // sees a half-set field. They wake at the end of Load, PortSdk first.
            sdk.SetActive(false);
            sdk.AddComponent<PortSdk>();

            var ws = new GameObject("WildspaceController");
            ws.SetActive(false);
            var controller = ws.AddComponent<WildspaceController>();
            Fill(ws.AddComponent<LightingManager>());
            Set(controller, "spacesControllerTemplate", SpacesControllerTemplate());
            Set(controller, "playerControllerVRTemplate", PlayerTemplate());
            Set(controller, "sessionManagersTemplate", SessionManagersTemplate());
            Set(controller, "faceMaskTemplate", Fill(Template("FaceMask").AddComponent(Own("FaceMask"))).gameObject);
            controller.postProcessResources = ScriptableObject.CreateInstance<PostProcessResources>();
            controller.globalAssets = Assets(ScriptableObject.CreateInstance<WildAssets>());
            controller.globalAssets.NotifcationSoundFX = new[] { Silence("PersonEnter"), Silence("PersonExit") };
            controller.globalAssets.deviceModelTemplates = new[] { "Oculus", "Vive", "WMR" } // a headset's hand controllers as others see them, by VR.ControllerModel
                .Select(m => Fill(Template(m + "Controller").AddComponent<ControllerModelVC>()).gameObject).ToArray();
            controller.globalAssets.customAvatarParts = AvatarParts();
            controller.globalAssets.centralMenuItems.centralMenuItems.AddRange(new[] { ("CM.Settings", "Settings"), ("CM.People", "People"), ("CM.Library", "Library"), ("CM.Tools", "Tools"), // the central menu's items, by the ids
                ("CM.Avatar", "Avatar"), ("CM.Workshop", "Workshop"), ("CM.ExitSpace", "Exit") }.Select(i => new CentralMenuItem { id = i.Item1, name = i.Item2 })); // CentralMenuUIBinding.BindMenuItems binds (no icons)
            controller.xrAssets = Assets(ScriptableObject.CreateInstance<IxmeViaAssets>());
            controller.xrAssets.xrPluginTrackedDevices = XRTrackedDevicesTemplate();

            // the scene's material pack: the colours avatars get
            var materials = new GameObject("MaterialPack");
            materials.SetActive(false);
            Fill(materials.AddComponent<MaterialPack>()).colorPalette = new[] { new Color(0.9f, 0.3f, 0.2f), new Color(0.2f, 0.6f, 0.9f), new Color(0.3f, 0.8f, 0.4f), new Color(0.95f, 0.8f, 0.2f) };
            materials.SetActive(true);

            // the workshop's floor: the base space's ground, on its layer (the teleport lands on it); blank, a collider only
            var floor = new GameObject("Floor", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("BaseSpace") };
            // A 1-unit-tall box centred at y = -0.5 puts its top face at y = 0. It covers 100 ×
            // 100 units.
            floor.GetComponent<BoxCollider>().center = new Vector3(0, -0.5f, 0);
            floor.GetComponent<BoxCollider>().size = new Vector3(100, 1, 100);

            // This activation order is the wake order: PortSdk's Awake runs before
            // WildspaceController's.
            sdk.SetActive(true);
            ws.SetActive(true);
        }

        // the "Update" scene (UpdatePreLauncher loads it when the updater has an update): the launcher with its texts and progress bar
        static void UpdateScene(Scene scene, LoadSceneMode mode)
        {
            // The handler runs for every scene load; only the one named "Update" is built.
            if (scene.name != "Update") return;
            var launcher = new GameObject("UpdateLauncher", typeof(RectTransform));
            launcher.SetActive(false);
            Fill(launcher.AddComponent<UpdateLauncher>());
            launcher.SetActive(true);
        }

        static GameObject ScreenControllerTemplate()
        {
            var screen = Template("ScreenController", typeof(RectTransform)).AddComponent<ScreenController>();
            Fill(screen);
            // the screen is an overlay canvas with its raycaster; behind the rest, the 3D view: a blank image over the
            // whole window whose View3DUIHandler says when the pointer enters or leaves it ("ws_mouseinview": HeadMotor, DesktopTeleportController)
            screen.gameObject.AddComponent<Canvas>();
            screen.gameObject.AddComponent<GraphicRaycaster>();
            var view = new GameObject("View3D", typeof(RectTransform), typeof(Image), Own("View3DUIHandler"));
            view.transform.SetParent(screen.transform, false);
            view.transform.SetAsFirstSibling();
            Fills(view.transform);
            view.GetComponent<Image>().color = Color.clear;
            // the screen's layout (ScreenUI.UpdateLayout): the screen UI fills the window and its webScreenRT is the web screen's
            // own rect, over the whole window while the menu is up and moved up off it, above the nav bar's height, after;
            // its mainView (where the browser's image goes) and its background fill it
            var ui = screen.ui;
            // The prefab's separate web-screen rect is removed and the web screen's own transform
            // is used instead, so UpdateLayout moves the web screen itself.
            Object.DestroyImmediate(ui.webScreenRT.gameObject);
            ui.webScreenRT = (RectTransform)ui.webScreen.transform;
            foreach (var t in new[] { ui.transform, ui.webScreenRT, ui.webScreen.mainView, ((Graphic)typeof(WebScreen).GetField("background", Fields).GetValue(ui.webScreen)).transform }) Fills(t);
            // With the pivot at the bottom centre, the rect's position and height are measured
            // from its lower edge.
            ui.webScreenRT.pivot = new Vector2(0.5f, 0);
            return screen.gameObject;
        }

        // a rect that fills its parent's
        static void Fills(Transform t)
        {
            // Anchors spanning 0..1 with zero sizeDelta make the rect exactly its parent's, given
            // that its anchored position is still zero as on a new object.
            var rt = (RectTransform)t; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
        }

        // the web view's prefab: the browser and the image it draws into
        static GameObject BrowserTemplate()
        {
            var go = Template("ZFLibraryBrowser", typeof(RectTransform));
            var browser = go.AddComponent<Browser>();
            var image = new GameObject("Image", typeof(RectTransform)).AddComponent<RawImage>();
            image.transform.SetParent(go.transform, false);
            Fills(go.transform); Fills(image.transform); // the page fills the web screen's main view
            Set(go.AddComponent<ZFLibraryBrowserHandler>(), "browser", browser);
            return go;
        }

        // the browser in a space (BrowserVC): the browser on the quad it draws on
        static GameObject Browser3DTemplate()
        {
            var go = Template("ZF3DBrowser");
            go.AddComponent<MeshFilter>();
            // Add rather than AddComponent, so the renderer gets a blank material.
            Add(go, typeof(MeshRenderer));
            go.AddComponent<Browser>();
            return go;
        }

        // the web screen's import screen: ImporterSystem with the screen and its pipeline; the units dropdown lists Units.UnitTypes
        static GameObject ImportScreenTemplate(int depth)
        {
            var go = Template("ImportScreen", typeof(RectTransform), typeof(CanvasGroup));
            var system = go.AddComponent<ImporterSystem>();
            go.AddComponent<Wild.Pipeline.ImporterPipeline>();
            system.importerScreen = Fill(go.AddComponent<ImporterScreen>(), depth);
            // Fill must already have made the tab and its dropdown. Otherwise units is null and
            // adding options throws.
            var overview = (ModelOverviewTab)typeof(ImporterScreen).GetField("modelOverviewTab", Fields).GetValue(system.importerScreen);
            var units = (TMPro.TMP_Dropdown)typeof(ModelOverviewTab).GetField("unitDropdown", Fields).GetValue(overview);
            // Enum.GetNames lists names in order of their values, so dropdown option i is the
            // enum's i-th value in that order.
            foreach (var u in Enum.GetNames(typeof(Units.UnitTypes))) units.options.Add(new TMPro.TMP_Dropdown.OptionData(u));
            // A persistent listener is serialized with the dropdown, so Instantiate's copies keep
            // it. One added by AddListener would not be copied.
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(units.onValueChanged, overview.OnUnitsChanged); // the prefab's inspector-set listener (copied with it)
            return go;
        }

        static GameObject SpacesControllerTemplate()
        {
            var spaces = Template("SpacesController").AddComponent<SpacesController>();
            var work = Template("WorkSpace");
            work.AddComponent<SpaceMessageManager>();
            // Filling the controller first sets spaceTransform, which the next lines read for
            // viewT. Filling the view afterwards leaves viewT as set, because Fill skips fields
            // that already hold an object.
            Fill(work.AddComponent<WorkspaceController>()).toolMode = Tool.Mode.WorkSpace; // the work space's tools (the home space recenters)
            var view = work.AddComponent<WorkspaceVC>();
            view.viewT = work.GetComponent<WorkspaceController>().spaceTransform; // one transform: ArtboardVC scales viewT, the tools read spaceTransform
            Fill(view);
            var local = Template("LocalSpace");
            Fill(local.AddComponent(Own("EmptySpaceController")));
            Fill(local.AddComponent(Own("EmptySpaceVC")));
            Set(spaces, "workSpaceTemplate", work.GetComponent<WorkspaceController>());
            Set(spaces, "localSpaceTemplate", local.GetComponent(Own("EmptySpaceController")));
            return spaces.gameObject;
        }

        static GameObject PlayerTemplate()
        {
            var go = Template("PlayerControllerVR");
            var player = go.AddComponent<VRPlayerController>();
            // PlayerController's required components are already present, and adding them again
            // would duplicate them.
            foreach (var t in new[] { typeof(PortfolioController), typeof(PortfolioAudioController), typeof(AudioManagerController), typeof(QuickAccessController), typeof(AvatarCustomizationController) })
                if (go.GetComponent(t) == null) go.AddComponent(t); // those PlayerController requires are there already
            go.AddComponent<WalkieRecorder>(); // the microphone beside the player (registers "AUDS", announces the voice format)
            go.AddComponent<AxisConstraints>(); // the axis lock a grab follows (PlayerController.axis)
            go.AddComponent<CentralMenuController>(); // the headset's central menu beside the player (PlayerController.Init: centralMenuController; the controller's menu button, VRToolController.OnInputEvent)
            // Fill makes vrCamera and the motor as children of their own. They are then destroyed
            // and rebuilt on the head's object.
            Fill(player);
            // the head camera's object: the camera, the head and the desktop's motor on one (MrController.SetDevice finds them together;
            // HeadController sets vrCamera's local pose as the head's, HeadMotor.position is its own local position)
            Object.DestroyImmediate(player.head.vrCamera.gameObject); Object.DestroyImmediate(player.motor.gameObject);
            player.head.vrCamera = player.head.gameObject.AddComponent<Camera>();
            player.motor = Fill(player.head.gameObject.AddComponent<HeadMotor>());
            player.head.vrCamera.gameObject.AddComponent<Skybox>().material = new Material(Shader.Find("Skybox/Procedural")); // the head camera's sky (HeadController reads it)
            // A second pass over every behaviour fills only the fields still empty, including any
            // left pointing at the destroyed objects.
            foreach (var c in go.GetComponents<MonoBehaviour>()) Fill(c);
            var portal = new GameObject("Portal");
            portal.transform.SetParent(go.transform, false);
            Fill(portal.AddComponent<PortalController>());
            // the tracked devices (made once the platform is known): on the desktop, a head and two hands following the camera; it adds the keyboard's input
            var devices = new GameObject("Devices");
            devices.transform.SetParent(go.transform, false);
            var desktop = Template("DesktopTrackedObjects");
            foreach (var t in new[] { VR.DeviceType.Head, VR.DeviceType.Hand1, VR.DeviceType.Hand2 })
            {
                var d = new GameObject(t.ToString()).AddComponent<DesktopDevice>();
                d.transform.SetParent(desktop.transform, false);
                d._type = t;
            }
            devices.AddComponent<DeviceManager>().desktopTrackedObjects = desktop;
            // the presentation views: off until chosen (PresentationMode.Init), each with its own camera following the head's
            var first = player.presentation.firstPerson; var third = player.presentation.thirdPerson;
            Object.DestroyImmediate(first.targetCamera.gameObject); Object.DestroyImmediate(third.targetCamera.gameObject);
            foreach (var view in new Component[] { first, third })
            {
                new GameObject("Camera", typeof(Camera)).transform.SetParent(view.transform, false);
                view.gameObject.SetActive(false);
            }
            // Both presentation views are then pointed at the head camera. The Camera child each
            // view gets above is its own object.
            first.targetCamera = third.targetCamera = player.head.vrCamera;
            return go;
        }

        // a headset's tracked devices (DeviceManager makes them when XR Management started one): the head and the hands
        static GameObject XRTrackedDevicesTemplate()
        {
            var go = Template("XRPluginTrackedDevices");
            var devices = go.AddComponent<XRInputTrackedDevices>();
            // Each field name must match a field on XRInputTrackedDevices, or Set throws.
            foreach (var (field, type) in new[] { ("head", VR.DeviceType.Head), ("leftHand", VR.DeviceType.Hand1), ("rightHand", VR.DeviceType.Hand2) })
            {
                var d = new GameObject(field).AddComponent<XRInputDevice>();
                d.transform.SetParent(go.transform, false);
                Set(d, "deviceType", type);
                Set(devices, field, d);
            }
            return go;
        }

        static GameObject SessionManagersTemplate()
        {
            var go = Template("SessionManagers");
            Fill(go.AddComponent<WalkieSettings>());
            Fill(go.AddComponent<WalkieManager>());
            return go;
        }

        static T Assets<T>(T assets) where T : ScriptableObject
        {
            // Every field T declares is overwritten, whatever it held. A GameObject field listed
            // for exactly T gets a template carrying the listed component, and any other gets
            // Named. Project-defined components and ScriptableObjects get new ones, and
            // engine-typed fields such as clips and materials are left as they were.
            foreach (var f in typeof(T).GetFields(Fields))
                if (f.FieldType == typeof(GameObject)) f.SetValue(assets, prefabs.FirstOrDefault(p => p.component == typeof(T) && p.field == f.Name).carries is Type carries ? Fill(Add(Template(f.Name), carries)).gameObject : Named(f.Name));
                else if (typeof(Component).IsAssignableFrom(f.FieldType) && f.FieldType.Assembly != engine) f.SetValue(assets, Fill(Add(Template(f.Name), f.FieldType)));
                else if (typeof(ScriptableObject).IsAssignableFrom(f.FieldType) && f.FieldType.Assembly != engine) f.SetValue(assets, ScriptableObject.CreateInstance(f.FieldType));
            return assets;
        }

        // a prefab named after the component it carries (legacyAvatarVC, VRHudPrefab: a LegacyAvatarVC, a VRHud), else a blank one
        static GameObject Named(string name)
        {
            // "Prefab" is 6 characters and "Template" 8. So "VRHudPrefab" looks up Wild.VRHud, and
            // "legacyAvatarVC" looks up Wild.LegacyAvatarVC after its first letter is upper-cased.
            var root = name.EndsWith("Prefab") ? name.Substring(0, name.Length - 6) : name.EndsWith("Template") ? name.Substring(0, name.Length - 8) : name;
            var type = typeof(WildspaceController).Assembly.GetType("Wild." + char.ToUpperInvariant(root[0]) + root.Substring(1));
            var go = Template(name);
            // An unknown, abstract or non-component type leaves a blank template.
            if (type != null && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract) Fill(Add(go, type));
            return go;
        }

        // the custom avatars' parts (WildAssets.customAvatarParts: the avatar editor's pages, Tailor.Dress): three in each
        // category the code reads (ids "1".."3"; a new person's description takes "1"), blank meshes and sprites, and the
        // colours: the body's skin ("SC"), the hair's ("HC"), the mouth's ("MC"), clothing's and glasses' own
        static Wild.Avatars.PartList AvatarParts()
        {
            var list = ScriptableObject.CreateInstance<Wild.Avatars.PartList>();
            var blank = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            Wild.Avatars.ColorPalette Palette(string id, params Color[] colors)
            {
                var palette = ScriptableObject.CreateInstance<Wild.Avatars.ColorPalette>();
                Set(palette, "id", id);
                Set(palette, "colors", colors);
                list.colorPalettes.Add(palette);
                return palette;
            }
            // a part with its tile's icon: a mesh (worn), a sprite (drawn on the face) or neither (the body: its shape)
            void Parts(List<Wild.Avatars.Part> parts, string name, Wild.Avatars.ColorPalette palette, bool mesh = false, bool sprite = false)
            {
                // Ids "1" to "3". Every tile icon and every face sprite is the same 1×1 sprite.
                for (var i = 1; i <= 3; i++)
                    parts.Add(new Wild.Avatars.Part(i.ToString(), blank, mesh ? new Mesh { name = name + i } : null, sprite ? blank : null, null, palette, default));
            }
            // Made first and passed to both hair and facial hair, so the two share one palette
            // object.
            var hair = Palette("HC", new Color(0.1f, 0.09f, 0.09f), new Color(0.45f, 0.3f, 0.15f), new Color(0.85f, 0.7f, 0.4f));
            Parts(list.bodyParts, "Body", Palette("SC", new Color(0.95f, 0.8f, 0.7f), new Color(0.8f, 0.6f, 0.5f), new Color(0.45f, 0.3f, 0.2f)));
            Parts(list.clothingParts, "Clothing", Palette("CC", Color.white, new Color(0.2f, 0.4f, 0.8f), new Color(0.8f, 0.2f, 0.2f)), mesh: true);
            Parts(list.eyesParts, "Eyes", null, sprite: true);
            Parts(list.browsParts, "Brows", null, sprite: true);
            Parts(list.mouthParts, "Mouth", Palette("MC", new Color(0.5f, 0.15f, 0.2f), new Color(0.7f, 0.3f, 0.3f), Color.black), sprite: true);
            Parts(list.hairParts, "Hair", hair, mesh: true);
            Parts(list.facialHairParts, "FacialHair", hair, mesh: true);
            Parts(list.glassesParts, "Glasses", Palette("GC", Color.black, new Color(0.6f, 0.6f, 0.6f), new Color(0.5f, 0.3f, 0.1f)), mesh: true);
            return list;
        }

        /// <summary>
        /// 4410 samples at 44100 Hz on one channel make a clip of 0.1 s. No sample data is written
        /// to it.
        /// </summary>
        static AudioClip Silence(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

        // a component of the program's that is internal to it
        static Type Own(string name) => typeof(WildspaceController).Assembly.GetType("Wild." + name, true);

        // a prefab: an object of its own, outside the scene
        static GameObject Template(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        static void Set(object target, string field, object value)
        {
            // Searches from the runtime type up through its bases, and the first class that
            // declares the name wins. A name no class declares throws MissingFieldException with
            // the runtime type's name.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Fields);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        // what a component finds beside it on its object (GetComponent in Awake) where the prefabs had it
        static readonly (Type component, Type needs, Type with)[] companions =
        {
            (typeof(AudioManagerController), typeof(IAudioManagerReciever), typeof(AudioManagerUIVC)),
            (typeof(AudioManagerController), typeof(AudioSource), typeof(AudioSource)),
            (typeof(Wild.Audio.Unity.DirectStreamPlayer), typeof(AudioSource), typeof(AudioSource)), // a speaker's player: the volume and settings beside it
            (typeof(HeadVC), typeof(Triggerable), typeof(Triggerable)),
            (typeof(PersonVC), typeof(RoomVC), typeof(RoomVC)), // a person's room is his own object: RoomVC places it in the space, his head, hands and avatar with it (HeadVC.SetData poses the head in it; TeleportToolVC.Layout reads the room's parent)
            (typeof(CursorVC), typeof(Triggerable), typeof(Triggerable)), // a hand's cursor as others see it: what it touches
            (typeof(HeadController), typeof(TriggerController), typeof(TriggerController)),
            (typeof(DropdownSwitchVC), typeof(Switchable), typeof(DropdownSwitchable)),
            (typeof(PortfolioModeSwitchVC), typeof(Switchable), Own("PortfolioModeSwitchable")),
            (typeof(PortfolioTeamSwitchVC), typeof(Switchable), typeof(PortfolioTeamSwitchable)),
            (typeof(PortfolioTeamSwitchVC), typeof(PortfolioTeamLogoVC), typeof(PortfolioTeamLogoVC)),
            (typeof(SwitchVC), typeof(Switchable), Own("PortfolioSwitchable")),
            (typeof(PortfolioVC), typeof(GrabbableView), typeof(GrabbableView)),
            (typeof(PortfolioToolVC), typeof(PortfolioItemGrabbable), typeof(PortfolioToolGrabbable)),
            (typeof(PortfolioItemVC), typeof(PortfolioItemGrabbable), typeof(PortfolioItemGrabbable)),
            (typeof(PortfolioItemVC), typeof(Collider), typeof(BoxCollider)), // an item (a tool, a tile), touched or pointed at by the hand
            (typeof(PortfolioVC), typeof(PortfolioGrabbable), typeof(PortfolioGrabbable)),
            (typeof(PortfolioVC), typeof(PortfolioScrollable), typeof(PortfolioScrollable)),
            (typeof(QuickAccessVC), typeof(PortfolioScrollable), typeof(PortfolioScrollable)),
            (typeof(QuickAccessVC), typeof(QuickAccessScrollVC), typeof(QuickAccessScrollVC)),
            (typeof(PortalVC), typeof(GrabbableView), typeof(GrabbableView)),
            (typeof(PortalVC), typeof(PortalGrabbable), typeof(PortalGrabbable)),
            (typeof(PortalVC), typeof(Rigidbody), typeof(Rigidbody)),
            (typeof(SpaceObjectVC), typeof(Rigidbody), typeof(Rigidbody)), // a content view's body: its colliders are one with it, a grouped view's with the group's (SpaceObjectVC.parent)
            (typeof(SpaceSunVC), typeof(SpaceSunGrabbable), typeof(SpaceSunGrabbable)),
            (typeof(SpaceSunVC), typeof(Collider), typeof(SphereCollider)), // the sun's ball, taken by the hand to move it
            (typeof(TableSizeSettingVC), typeof(SpaceSettingButtonable), typeof(TableSizeButtonable)), // the table's size knob, taken by the hand
            (typeof(SpaceSettingVC), typeof(GrabbableView), typeof(GrabbableView)),
            (typeof(SpaceSettingVC), typeof(Collider), typeof(BoxCollider)),
            (typeof(CubitVC), typeof(CubitMesh), typeof(CubitMesh)),
            (Own("BrowserVC"), typeof(ColliderData), typeof(ColliderData)), // the web page's pointer target: the hand's pointer ray finds its abilities through it (TriggerController)
            (Own("MassitToolController"), typeof(MassCreatorController), typeof(MassCreatorController)),
            (typeof(MassitToolVC), typeof(MeshModifierVC), typeof(MeshModifierVC)), // the massing tool's handles view (MassitToolVC.Attach)
            (typeof(MassitToolVC), typeof(Animator), typeof(Animator)), // its reload animation, played when a massing ends (MassitToolVC.UpdateData)
            (typeof(MaterialVC), typeof(Collider), typeof(SphereCollider)), // the material swatch's ball, touched to take its material
            (typeof(PropVC), typeof(PropView), typeof(PropView)),
            (typeof(PropVC), typeof(SpaceObjectEffects), typeof(PropEffects)), // the prop's effects: PropView hands them a loaded model's LOD renderers
            (typeof(AnnotationVC), typeof(AnnotationView), typeof(AnnotationView)),
            (typeof(AnnotationVC), typeof(ContentImageLoader), typeof(ContentImageLoader)),
            (typeof(SketchMeshVC), typeof(SketchMeshView), typeof(SketchMeshView)),
            (typeof(AnnotationView), Own("Colliders"), Own("Colliders")),
            (typeof(AnnotationView), typeof(Animator), typeof(Animator)),
            (typeof(PropView), Own("Colliders"), Own("Colliders")),
            (typeof(PropView), typeof(ColliderData), typeof(ColliderData)), // what a ray may do on the prop (an image is made sketchable)
            (typeof(SketchMeshView), Own("Colliders"), Own("Colliders")),
            (typeof(VoiceBoxVC), typeof(Animator), typeof(Animator)),
            (typeof(PortfolioTeamOpenSwitchVC), typeof(PortfolioTeamLogoVC), typeof(PortfolioTeamLogoVC)),
            (typeof(PortalView), typeof(Renderer), typeof(MeshRenderer)),
            (typeof(PortalView), typeof(MeshFilter), typeof(MeshFilter)),
            (typeof(PortalView), typeof(MeshDeformer), typeof(MeshDeformer)), // the portal's face, bent as the head goes through
            (Own("UIViewBinder"), Own("UIViewPrefab"), Own("UIViewVC")), // a panel's binding beside its view
            (Own("FrameItem"), Own("UIViewPrefab"), Own("UIViewPrefab")),
            (Own("DropdownItemVC"), Own("UIViewPrefab"), Own("UIViewPrefab")), // a dropdown's item (the audio settings' microphones), bound as an instance of its page and pressed as a panel button (DropdownVC.BuildDropdownList)
            (Own("DropdownItemVC"), Own("UIPanelButtonVC"), Own("UIPanelButtonVC")),
            (Own("CollaboratorItem"), Own("UIViewPrefab"), Own("UIViewPrefab")), // a person's item bound as an instance of the people page (CollaboratorsUIBinding.SyncCollaboratorsItems)
            (Own("SimpleRadioButtonWidgetVC"), Own("UIViewPrefab"), Own("UIViewPrefab")), // a tile or swatch bound as an instance of its page (AvatarCategoryPage.InstantiateTiles, CentralMenuUIBinding)
        };

        // the objects that fields name (templates, children), by the component the code looks up on them
        static readonly (Type component, string field, Type carries)[] prefabs =
        {
            (typeof(CameraVC), "SnapshotButton", typeof(CameraSwitchable)),
            (typeof(ViewpointParticipantsVC), "personIconPrefab", Own("PersonIconVC")), // an icon for each person at a viewpoint
            (typeof(PropView), "loadingGraphicsPrefab", typeof(LoadingPropView)),
            (typeof(PropView), "cutoutTemplate", typeof(MeshRenderer)), // an image prop's picture: the renderer its texture goes on
            (typeof(ImportLog), "importMessageTemplate", typeof(TMPro.TextMeshProUGUI)),
            (typeof(SnackbarManager), "snackbarTemplate", typeof(Snackbar)), // a message at the foot of the screen (WS_ShowSnackbar)
            (typeof(IxmeViaAssets), "hudVRNotificationPrefab", Own("HudNotification")), // a notification on the hud: its text
            (typeof(IxmeViaAssets), "hudDesktopNotificationPrefab", Own("HudNotification")),
            (typeof(IxmeViaAssets), "hudARNotificationPrefab", Own("HudNotification")),
            (typeof(WildAssets), "uiPanelVC", Own("UIPanelVC")), // the panels that DynamicVC shows by id (WildspaceController.InitPrefabRegistry)
            (typeof(WildAssets), "uiPanelToolVC", Own("UIPanelVC")),
            (typeof(WildAssets), "avatarCustomizationUIViewVC", Own("Avatars.AvatarCustomizationUIBinding")), // the avatar editor: its pages and choices, beside its view
            (typeof(WildAssets), "vrToursUIViewVC", Own("ToursUIBinding")), // the tours panel ("TO"): its binding, beside its view
            (Own("ToursUIBinding"), "frameItem", Own("FrameItem")), // a viewpoint's item in the tours panel, copied from a prefab of its own
            (typeof(PlayerHud), "statusUI", typeof(TMPro.TextMeshProUGUI)), // the hud's tour status: its text
            (typeof(WildAssets), "protoUIViewVC", Own("GeneralSettingsUIBinding")), // the nav bar's settings panel: the general settings
            (typeof(WildAssets), "vrGrabSettingsUIViewVC", Own("GrabSettingsUIBinding")), // the massing tool's settings panel ("GS", MassitToolController.Attach): the grab settings
            (typeof(WildAssets), "measureToolSettingsVC", Own("MeasureUIBinding")), // the measure tool's settings panel ("MTS", MeasureToolController.Attach)
            (typeof(WildAssets), "vrPaintUIViewVC", Own("PaintUIBinding")), // the paint tool's settings panel ("PA", PaintToolController.Attach): its swatches
            (typeof(WildAssets), "vrSketchUIViewVC", Own("SketchUIBinding")), // the sketch tool's settings panel ("SK", SketchToolController.Attach): its colours and modes
            (typeof(WildAssets), "vrCentralMenuUIViewVC", Own("CentralMenuUIBinding")), // the headset's central menu ("CM", CentralMenuController): its items, beside its view
            (Own("CentralMenuUIBinding"), "centralMenuButtonPrefab", Own("SimpleRadioButtonWidgetVC")), // a central menu item, a button on the panel (CentralMenuUIBinding.InitializeMenuItems)
            (typeof(WildAssets), "vrSettingsUIViewVC", Own("SettingsUIBinding")), // the central menu's settings page ("VRS", CentralMenuController.OnToggleSettings): its tabs
            (typeof(WildAssets), "vrCollaboratorsUIViewVC", Own("CollaboratorsUIBinding")), // the central menu's people page ("VRC", CentralMenuController.OnTogglePeople): the people in the space
            (Own("CollaboratorsUIBinding"), "collaboratorItem", Own("CollaboratorItem")), // a person's item in the people page, copied from a prefab of its own
            (typeof(ToolVC), "trackpadUITemplate", typeof(Wild.VRUI.ToolUI2VC)), // a tool's buttons on a headset controller's trackpad or joystick (ToolVC.SpawnUIForController)
            (typeof(ToolVC), "joystickUITemplate", typeof(Wild.VRUI.ToolUI2VC)),
            (typeof(MeshModifierVC), "graphics", typeof(MeshModifierTriggerable)), // the handles' graphics, touched by the hand (MeshModifierVC.Init inits their Triggerable)
        };

        // a component as the editor adds it: with what it needs beside it, renderers with a blank material
        static Component Add(GameObject go, Type type, int depth = 3)
        {
            // Companions are added before the component itself, so anything the component finds
            // beside it on waking is already there. Each row fires only while the object lacks the
            // needs type. The with type may be a concrete subtype, such as BoxCollider for
            // Collider.
            var beside = new List<Component>();
            foreach (var (component, needs, with) in companions)
                if (component.IsAssignableFrom(type) && go.GetComponent(needs) == null) beside.Add(Add(go, with, depth - 1));
            // Strips the last two characters and adds "Abilities", so PropVC looks up
            // Wild.PropAbilities. GetType returns null for a name it cannot find, and then no
            // abilities are added.
            var abilities = typeof(SpaceObjectVC).IsAssignableFrom(type) ? typeof(WildspaceController).Assembly.GetType("Wild." + type.Name.Substring(0, type.Name.Length - 2) + "Abilities") : null;
            if (abilities != null && go.GetComponent(abilities) == null) beside.Add(go.AddComponent(abilities)); // a content view's grab abilities (PropVC: PropAbilities)
            var c = go.AddComponent(type);
            // Each renderer gets its own new Standard material.
            if (c is Renderer r) r.sharedMaterial = new Material(Shader.Find("Standard"));
            // Companions are filled only after the component exists, so a companion's lookups can
            // find it. Engine components such as AudioSource or BoxCollider are left as added.
            foreach (var w in beside) if (w.GetType().Assembly != engine) Fill(w, depth - 1); // filled once the component is there to be found
            return c;
        }

        /// <summary>
        /// Unity's serialization rule: public or marked SerializeField, and not static, readonly or
        /// NonSerialized. Only fields the inspector could have set are filled.
        /// </summary>
        static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsNotSerialized && !f.IsStatic && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        // a part of another component of this one's kind (the password switch's field is not the user name switch's)
        static bool PartOfAnother(Component owner, Component c)
        {
            // Starts at c's own object and climbs to the root. If any object on the way holds a
            // different component of the owner's exact type, c belongs to that one.
            for (var t = c.transform; t != null; t = t.parent)
                if (t.GetComponent(owner.GetType()) is Component o && o != owner) return true;
            return false;
        }

        static Transform PrefabRoot(Transform t)
        {
            while (t.parent != null && t.parent != holder.transform) t = t.parent;
            return t;
        }

        // the references a prefab's component holds, as the prefab was made: each object and component field that
        // the editor left set points at an object in the prefab carrying that component (one the prefab already
        // has, where another field doesn't hold it yet and it isn't part of another of its kind), and fields naming templates point at prefabs of their own
        static T Fill<T>(T component, int depth = 8) where T : Component
        {
            // This depth bounds the recursion. Every nested Fill and Add passes depth - 1, so from
            // the default 8 the chain stops after eight levels and leaves deeper fields empty.
            if (depth <= 0) return component;
            // The doorway is set up before the field loop. With col and abilities already set, the
            // loop skips them instead of making child objects for them.
            if (component is PortalJumpable door && !door.col) // the portal's doorway: its collider beside it, carrying the abilities Init picks (the jumpable's own, either side)
            {
                door.col = door.gameObject.AddComponent<BoxCollider>();
                door.col.isTrigger = true;
                door.abilities = door.gameObject.AddComponent<ColliderAbilities>();
                door.entranceAbilities = door.exitAbilities = new Ability[] { door };
            }
            // Components already handed to a field of this owner, so that two fields of the same
            // type get two different objects rather than one shared one.
            var used = new HashSet<Object>();
            // Walks from the concrete type up through its bases and stops at the first engine
            // type, so MonoBehaviour's own fields are never touched.
            for (var t = component.GetType(); t != null && t.Assembly != engine; t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    // A field is left alone when Unity would not serialize it, or when it already
                    // holds a live object. Unity's bool check treats a destroyed object as empty,
                    // so a field pointing at one is filled again.
                    if (!Serialized(f) || f.GetValue(component) is Object o && o) continue;
                    if (f.Name == "rootTransform" && t == typeof(Grabbable)) continue; // a grabbable moves its own object (grabTransform) where no root was set
                    if (f.Name == "tableMenu" && t == typeof(WorkspaceVC)) continue; // the space's table menu is made from tableMenuTemplate (WorkspaceVC.Init): the prefab left it empty
                    var type = f.FieldType;
                    // The name test ignores case. Both "snackbarTemplate" and "personIconPrefab"
                    // count, as does a field listed in prefabs whose type is the very component it
                    // carries (ToursUIBinding.frameItem).
                    bool template = f.Name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0 || f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
                        || prefabs.Any(p => p.component.IsInstanceOfType(component) && p.field == f.Name && p.carries == type); // a component listed with its own kind: a prefab of its own
                    if (type == typeof(GameObject))
                    {
                        // a template has components the editor chose, a child what the editor put on it: those the code looks up are listed
                        var carries = prefabs.FirstOrDefault(p => p.component.IsInstanceOfType(component) && p.field == f.Name).carries;
                        // A template GameObject field with no prefabs entry stays null rather than
                        // getting a blank prefab.
                        if (template && carries == null) continue;
                        // A child made for a UI owner gets a RectTransform, so layout code that
                        // casts its transform finds one.
                        var rect = component.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0];
                        // A template is made under the holder as a prefab of its own. A plain
                        // child is parented to the owner, so it is copied with it.
                        var child = template ? Template(f.Name, rect) : new GameObject(f.Name, rect);
                        if (!template) child.transform.SetParent(component.transform, false);
                        if (carries != null) Fill(Add(child, carries, depth), depth - 1);
                        f.SetValue(component, child);
                        continue;
                    }
                    if (type == typeof(Shader)) { f.SetValue(component, Shader.Find(f.Name)); continue; } // a shader the editor chose: blank
                    // For an abstract field, a prefabs entry names the concrete type first. An
                    // abstract engine type then takes the first listed type it accepts: Graphic
                    // gets an Image, Renderer a MeshRenderer, Collider a BoxCollider.
                    if (type.IsAbstract && prefabs.FirstOrDefault(p => p.component.IsInstanceOfType(component) && p.field == f.Name).carries is Type chosen) type = chosen; // the kind the editor chose
                    if (type.IsAbstract && type.Assembly == engine) type = new[] { typeof(Image), typeof(TMPro.TextMeshProUGUI), typeof(MeshRenderer), typeof(BoxCollider) }.FirstOrDefault(type.IsAssignableFrom) ?? type;
                    if (type == typeof(TextView)) type = typeof(Wild.VRUI.ToolUITooltipVC); // the project's one text view (a measurement's label)
                    // Arrays, lists, structs, ScriptableObjects, and anything still abstract or
                    // generic are skipped here. The special cases below set the ones the code
                    // needs.
                    if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsGenericType) continue;
                    Component value;
                    bool ui = component.transform is RectTransform;
                    if (template)
                        value = Fill(Add(ui ? Template(f.Name, typeof(RectTransform)) : Template(f.Name), type, depth), depth - 1);
                    else
                    {
                        // A project component is first looked for anywhere in the prefab, inactive
                        // objects included. Only one not yet used by this owner and not inside
                        // another component of the owner's type is taken. Engine types are never
                        // reused; each gets a new child object.
                        value = type.Assembly == engine ? null : PrefabRoot(component.transform).GetComponentsInChildren<Component>(true).FirstOrDefault(c => type.IsInstanceOfType(c) && !used.Contains(c) && !PartOfAnother(component, c));
                        if (value == null)
                        {
                            var child = ui ? new GameObject(f.Name, typeof(RectTransform)) : new GameObject(f.Name);
                            child.transform.SetParent(component.transform, false);
                            // A Transform field gets the new child's own transform; any other type
                            // is added to the child.
                            value = type == typeof(Transform) ? child.transform : Add(child, type, depth);
                            if (type.Assembly != engine) Fill(value, depth - 1);
                        }
                    }
                    used.Add(value);
                    f.SetValue(component, value);
                }
            if (component is ToolControllerManager) Set(component, "toolTemplates", Tools<ToolController>("Controller", depth - 1));
            if (component is ToolVCManager) Set(component, "toolTemplates", Tools<ToolVC>("VC", depth - 1));
            // A BoxCollider added to an empty object is 1 unit tall. Centred at y = -0.5, it spans
            // -1 to 0, so its top sits at the space's ground.
            if (component is ArtboardVC artboard) artboard.tableCollider.center = new Vector3(0, -0.5f, 0); // the table under the space: its top is the space's ground
            if (component is ScreenUI screenUI && screenUI.modalPopup) screenUI.modalPopup.gameObject.SetActive(false); // the prefab's popup: hidden until shown
            if (component is PortfolioItemModeVC) Set(component, "itemTemplates", Items(depth - 1));
            if (component is TableMenuVC && component.GetComponentInChildren<SpaceSettingVC>(true) == null) // the table menu's size knob (TableMenuVC.Init finds its settings)
            {
                var knob = new GameObject("TableSize");
                knob.transform.SetParent(component.transform, false);
                knob.transform.localPosition = new Vector3(0, -0.5f, 0); // by the table, under the space's ground
                Fill((SpaceSettingVC)Add(knob, typeof(TableSizeSettingVC), depth), depth - 1).setting = Wild.Space.Setting.SPACESIZE;
            }
            // A null array and an empty one both count as no modes.
            if (component is PortfolioVC && (typeof(PortfolioVC).GetField("modeTemplates", Fields).GetValue(component) as GameObject[])?.Length is null or 0)
                Set(component, "modeTemplates", Modes(depth - 1));
            if (component.GetType() == Own("VRHud") && component.GetComponentInChildren<Canvas>(true) == null) // the hud's canvas
                new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform.SetParent(component.transform, false);
            if (component is WebScreen && !(typeof(WebScreen).GetField("importScreenTemplate", Fields).GetValue(component) is GameObject))
                Set(component, "importScreenTemplate", ImportScreenTemplate(depth - 1));
            if (Own("RectSwitchVC").IsInstanceOfType(component) && Own("RectSwitchVC").GetField("buttonMeshFilter", Fields).GetValue(component) is MeshFilter button && !button.sharedMesh)
                button.sharedMesh = Quad; // a button's blank face: a unit quad
            if (component is CubitMesh cubit && cubit.filter && !cubit.filter.sharedMesh) // the massing cube's box, the mesh CubitMesh.CreateBoxMesh makes
                cubit.filter.sharedMesh = CubitMesh.CreateBoxMesh();
            if (component is MassitToolVC massit && massit.cubeCursor && massit.cubeCursor.GetComponentInChildren<MeshRenderer>() == null) // the massing tool's cube cursor: its box's renderer (MassitToolVC.UpdateUI colours it)
                Add(massit.cubeCursor.gameObject, typeof(MeshRenderer));
            if (component is MeasureToolVC && !(typeof(MeasureToolVC).GetField("resources", Fields).GetValue(component) is Object)) // the measure tool's look: its ray, cursor and readout (MeasureToolVC.ShowRaycast, ShowRaycastCursor, ShowReadout)
            {
                var look = ScriptableObject.CreateInstance<MeasureToolVCResources>();
                look.cursorPrefab = Template("MeasureCursor");
                look.raycastPrefab = Fill(Add(Template("MeasureRaycast"), typeof(ToolRaycastVC)), depth - 1).gameObject;
                look.readoutPrefab = (TextView)Fill(Add(Template("MeasureReadout", typeof(RectTransform)), typeof(Wild.VRUI.ToolUITooltipVC)), depth - 1);
                Set(component, "resources", look);
            }
            // One state, so index 0, the only state GrabToolSerializer uses, is valid.
            if (component is GrabToolVC grabVC && (grabVC.graphicStates?.Length ?? 0) == 0) // the grab tool's look (GrabToolSerializer.state stays 0: one)
            {
                var idle = new GameObject("Idle");
                idle.transform.SetParent(grabVC.transform, false);
                grabVC.graphicStates = new[] { idle };
            }
            // The switch is moved only while it is a direct child of the hand, so a second Fill
            // finds it already under VirtualMenu and leaves it be.
            if (component.GetType() == Own("ToolHandVC") && typeof(VRToolVC).GetField("librarySwitch", Fields).GetValue(component) is SwitchVC library && library.transform.parent == component.transform) // the hand's virtual menu, the library switch on it (ToolHandVC shows and hides the switch's parent)
            {
                var menu = new GameObject("VirtualMenu");
                menu.transform.SetParent(component.transform, false);
                library.transform.SetParent(menu.transform, false);
            }
            if (component is SketchToolVC sketch && (sketch.toolHeadBrushRenderer?.Length ?? 0) == 0) // the brush head's renderer
            {
                var brush = new GameObject("Brush");
                brush.transform.SetParent(sketch.transform, false);
                sketch.toolHeadBrushRenderer = new[] { (Renderer)Add(brush, typeof(MeshRenderer)) };
            }
            if (component.GetType() == Own("PaintToolController") || component.GetType() == Own("SketchToolController")) // the paint and sketch tools' swatches
                Set(component, "colorValues", new[] { Color.white, Color.black, new Color(0.8f, 0.2f, 0.2f), new Color(0.2f, 0.6f, 0.3f), new Color(0.2f, 0.4f, 0.8f), new Color(0.95f, 0.8f, 0.2f) });
            // Three bars at local x = -1, 0 and 1.
            if (component is PersonAvatarVC && (((SpriteRenderer[])typeof(PersonAvatarVC).GetField("voiceBars", Fields).GetValue(component))?.Length ?? 0) == 0) // the bars showing one speaks
                Set(component, "voiceBars", new[] { -1f, 0f, 1f }.Select(x => { var bar = new GameObject("VoiceBar"); bar.transform.SetParent(component.transform, false); bar.transform.localPosition = new Vector3(x, 0, 0); return (SpriteRenderer)Add(bar, typeof(SpriteRenderer)); }).ToArray());
            if (component is VoiceBoxVC voiceBox && (voiceBox.waveRen?.Length ?? 0) == 0) // the box's two sound waves
            {
                voiceBox.waveRen = new[] { "Wave1", "Wave2" }.Select(n => { var w = new GameObject(n); w.transform.SetParent(voiceBox.transform, false); return (MeshRenderer)Add(w, typeof(MeshRenderer)); }).ToArray();
                // Two parameter slots, one for each of the two wave renderers made just above.
                Set(voiceBox, "shaderParams", new VoiceBoxVC.VoiceShaderParams[2]);
            }
            if (Own("UIPanelVC").IsInstanceOfType(component) && !(Own("UIPanelVC").GetField("style", Fields).GetValue(component) is Object)) // the panel's style asset; its cursor's image
            {
                Set(component, "style", ScriptableObject.CreateInstance<UIPanelStyle>());
                var cursor = (RectTransform)Own("UIPanelVC").GetField("cursorTransform", Fields).GetValue(component);
                if (cursor.GetComponent<Image>() == null) cursor.gameObject.AddComponent<Image>();
            }
            if (Own("UIPanelButtonVC").IsInstanceOfType(component) && !(Own("UIPanelButtonVC").GetField("style", Fields).GetValue(component) is Object)) // a panel button's style asset
                Set(component, "style", ScriptableObject.CreateInstance<UIPanelStyle>());
            // An empty hairMaterial is the sign the materials are still to be made. The body's
            // renderer takes clothing in slot 0 and skin in slot 1.
            if (component.GetType() == Own("CustomAvatarVC") && !(Own("CustomAvatarVC").GetField("hairMaterial", Fields).GetValue(component) is Material)) // the custom avatar's materials, blank (CustomAvatarVC.InstantiateMaterials): the body wears clothing and skin, the head and hands skin
            {
                Material Blank(string name) => new Material(Shader.Find("Standard")) { name = name };
                var skin = Blank("Skin"); var clothing = Blank("Clothing");
                Set(component, "skinMaterial", skin); Set(component, "clothingMaterial", clothing); Set(component, "hairMaterial", Blank("Hair"));
                ((Renderer)Own("CustomAvatarVC").GetField("bodyMeshRenderer", Fields).GetValue(component)).sharedMaterials = new[] { clothing, skin };
                foreach (var r in new[] { "headMeshRenderer", "handMeshRenderer" }) ((Renderer)Own("CustomAvatarVC").GetField(r, Fields).GetValue(component)).sharedMaterial = skin;
                Set(component, "talkSprites", new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) }); // the mouth's shape while speaking (SetSpeechParam), blank
            }
            // radioGroupUnits having no children is the sign both groups are still empty. Child
            // order gives the values: Right 0, Left 1; Metric 0, Imperial 1.
            if (component.GetType() == Own("GeneralSettingsUIBinding") && ((Component)Own("GeneralSettingsUIBinding").GetField("radioGroupUnits", Fields).GetValue(component)).transform.childCount == 0) // the settings panel's choices: each group's items are its children (RadioGroupVC takes them as it wakes, each item its index from its place); handedness right, left; units metric, imperial (GrabSettingsUIBinding.UnitsOnChanged)
                foreach (var (group, items) in new[] { ("handednessGroup", new[] { "Right", "Left" }), ("radioGroupUnits", new[] { "Metric", "Imperial" }) })
                    foreach (var name in items) RadioItem(((Component)Own("GeneralSettingsUIBinding").GetField(group, Fields).GetValue(component)).transform, name);
            if (component.GetType() == Own("CentralMenuUIBinding") && Own("CentralMenuUIBinding").GetField("centralMenuButtonPrefab", Fields).GetValue(component) is GameObject menuItem && menuItem.GetComponent(Own("UIPanelButtonVC")) == null) // a central menu item is pressed as a panel button (CentralMenuUIBinding.BindMenuItemButtonVC)
                Fill(Add(menuItem, Own("UIPanelButtonVC"), depth), depth - 1);
            if (component.GetType() == Own("SettingsUIBinding") && Own("SettingsUIBinding").GetField("settingsMenu", Fields).GetValue(component) is Component tabs && tabs.transform.childCount == 0) // the settings page's tabs (RadioGroupVC takes its items as it wakes) and the pages its switch shows, parts of the page: the general and the audio settings (AudioSettingsUIBinding is shown nowhere else)
            {
                var pages = (Component)Own("SettingsUIBinding").GetField("tabSwitch", Fields).GetValue(component);
                // Tab i and case i match by order: General is 0, Audio is 1, since each radio item
                // takes its index from its place among its siblings.
                Set(pages, "cases", new[] { ("General", Own("GeneralSettingsUIBinding")), ("Audio", Own("AudioSettingsUIBinding")) }.Select(tab =>
                {
                    RadioItem(tabs.transform, tab.Item1);
                    // Each page is made under the holder first, so its own Fill searches only the
                    // page for existing components and does not borrow the settings page's. Only
                    // afterwards is it moved under the switch.
                    var page = Fill(Add(Template(tab.Item1 + "Settings", typeof(RectTransform), Own("UIViewPrefab")), tab.Item2, depth), depth - 1).gameObject; // made apart: its parts are its own
                    page.transform.SetParent(pages.transform, false);
                    return page;
                }).ToArray());
            }
            if (component.GetType() == Own("ToursUIBinding")) // the tours panel's frames: the binding gives the group its items (none are children of the prefab)
                Set(Own("ToursUIBinding").GetField("frameGroup", Fields).GetValue(component), "prepopulatedRadioGroup", false);
            if (component is Wild.VRUI.ToolUI2VC toolUI && (toolUI.ButtonLayouts?.Length ?? 0) == 0) // its button layouts by the count of buttons shown (ToolUIVCManager: the trackpad's 1, 2 and 4, the joystick's 4); no icon overlays
            {
                // The template's name is its field name, so "joystickUITemplate" gets the single
                // four-button layout and "trackpadUITemplate" gets layouts of 1, 2 and 4.
                Set(toolUI, "buttonLayouts", (toolUI.name.StartsWith("joystick") ? new[] { 4 } : new[] { 1, 2, 4 }).Select(n =>
                {
                    var layout = new GameObject(n + "Buttons").AddComponent<Wild.VRUI.ToolUIButtonVCSet>();
                    layout.transform.SetParent(toolUI.transform, false);
                    layout.gameObject.SetActive(false); // shown when its count of buttons is used
                    Set(layout, "buttons", Enumerable.Range(0, n).Select(i => { var b = new GameObject("Button" + i); b.transform.SetParent(layout.transform, false); return Fill((Wild.VRUI.ToolUIButtonVC)Add(b, typeof(Wild.VRUI.ToolUIButtonVC)), 3); }).ToArray());
                    return layout;
                }).ToArray());
            }
            if (component is Wild.VRUI.ToolUIElementVC && !(typeof(Wild.VRUI.ToolUIElementVC).GetField("style", Fields).GetValue(component) is Object)) // the tool UI's style asset
                Set(component, "style", ScriptableObject.CreateInstance<Wild.VRUI.ToolUIStyle>());
            return component;
        }

        // a radio group's item, a child of the group that takes its index from its place (RadioGroupVC takes its children as it wakes)
        static void RadioItem(Transform group, string name)
        {
            var item = new GameObject(name, typeof(RectTransform));
            item.transform.SetParent(group, false);
            // The item's value is its index among its siblings, so the order of RadioItem calls
            // fixes each value.
            Set(Add(item, Own("RadioItemEventVC")), "useChildIndexValue", true);
        }

        // the portfolio's modes (PortfolioController's): the tools, library, people and sharing lists, the edit and confirm panels
        static GameObject[] Modes(int depth)
            => new (Portfolio.Mode mode, Type vc)[] { (Portfolio.Mode.TOOLS, typeof(PortfolioScrollVC)), (Portfolio.Mode.LIBRARY, typeof(PortfolioLibraryVC)),
                (Portfolio.Mode.PEOPLE, typeof(PortfolioScrollVC)), (Portfolio.Mode.SHARING, typeof(PortfolioSharingModeVC)),
                (Portfolio.Mode.EDIT, typeof(PortfolioEditModeVC)), (Portfolio.Mode.CONFIRM, typeof(PortfolioConfirmModeVC)) }.Select(m =>
            {
                var vc = Add(Template("Portfolio" + m.mode + "Mode"), m.vc);
                // _type and the grid spacing are set before Fill, so that Fill sees them.
                if (vc is PortfolioScrollVC) { Set(vc, "_type", m.mode); Set(vc, "rows", 2); Set(vc, "rowSpacing", 0.12f); Set(vc, "colSpacing", 0.12f); } // its grid of tiles
                return Fill(vc, depth).gameObject;
            }).ToArray();

        // the item templates a portfolio mode lists: the tool item, and a tile for each other item type
        static PortfolioItemVC[] Items(int depth)
            => Enum.GetValues(typeof(Portfolio.ItemType)).Cast<Portfolio.ItemType>().Distinct().Select(t =>
            {
                if (t == Portfolio.ItemType.TOOL) return Fill((PortfolioItemVC)Add(Template("PortfolioToolVC"), typeof(PortfolioToolVC)), depth);
                var tile = (PortfolioTileVC)Add(Template("PortfolioTileVC " + t), typeof(PortfolioTileVC));
                Set(tile, "itemType", t);
                return Fill((PortfolioItemVC)tile, depth);
            }).ToArray();

        // the tool templates a tool manager lists, one per tool type (TEXT is the annotation tool)
        static T[] Tools<T>(string suffix, int depth) where T : Component
            => Enum.GetValues(typeof(Tool.Type)).Cast<Tool.Type>().Where(t => t != Tool.Type.NONE && t.ToString() != "PEOPLE").Select(t =>
            {
                // Other members are capitalised and given "Tool" plus the suffix: a member PAINT
                // gives PaintToolVC. The type Own looks up must exist, or it throws.
                var name = t switch { Tool.Type.HAND => "ToolHand", Tool.Type.BODY => "ToolBody", Tool.Type.TEXT => "AnnotationTool", Tool.Type.AR => "ARTool",
                    _ => t.ToString()[0] + t.ToString().Substring(1).ToLowerInvariant() + "Tool" } + suffix;
                var tool = (T)Add(Template(name), Own(name));
                // _type is set before Fill so the filled tool already knows its type.
                Set(tool, "_type", t);
                if (tool is VRToolController || tool is VRToolVC || tool is DesktopToolController) // a hand's cursor, the desktop tool's the mouse's (ToolController.Attach, ToolVC.Init find it; the head hands none, DeviceController.AttachTool; DesktopTeleportController aims it)
                {
                    var cursor = new GameObject("Cursor");
                    cursor.transform.SetParent(tool.transform, false);
                    if (tool is VRToolVC) Fill((CursorVC)Add(cursor, typeof(CursorVC)), depth - 1); else Add(cursor, typeof(CursorController));
                }
                return Fill(tool, depth);
            }).ToArray();
    }
}
