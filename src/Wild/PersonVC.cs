/*
 * Represents one person in a space on the view side. Init builds the head, hands, avatar, tools,
 * room and, for non-clones, the menus, panels and settings views, and fills a table of handlers
 * keyed by short strings. Port_OnPersonUpdate then runs the matching handler for each key of an
 * incoming PersonUpdated, and sends the T1, T2 and T3 tool keys to the tool manager. Clones lose
 * their colliders and skip most of this setup. A versioned focus list raises and lowers highlight
 * counts on facets that child objects register. The class also serves views and controllers by
 * string id, keeps the voice falloff scale up to date and loads a user icon lazily.
 */
using Jalvofen;
using Port;
//using Port.Comms;
using static Port.Msg.Router;
using System;
using System.Collections.Generic;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.UI;
using HandStateMachine = Jalvofen.StateMachine<Wild.Tool.Mode, Wild.ToolVCManager>;

namespace Wild
{
    public class PersonVC : VCComponent, IFacetRegistry, _IPlayerController, IPlayerController
    {
        [Header("References")]
        public HeadVC head;
        public HandsVC hands;
        public PersonAvatarVC avatar;
        public ToolVCManager toolManager;
        public PortfolioControlable portfolioControlable;
        public RoomVC roomVC;

        [SerializeField] private GameObject PersonVCPrefab;

        /// <summary>
        /// Switched off in Init for the person whose id matches this device, so the local user does
        /// not see these objects on themselves; clones return before that step.
        /// </summary>
        public GameObject[] hiddenOnSelf;

        [Header("Templates")]
        public PortalVC portalTemplate; private PortalVC portal;
        public PortfolioVC portfolioTemplate; private PortfolioVC portfolio;
        public QuickAccessVC quickAccessTemplate; private QuickAccessVC quickAccess;
        public PeopleMoverVC moverTemplate; private PeopleMoverVC mover;
        public KeyboardVC keyboardTemplate; private KeyboardVC keyboard;
        private LoginVC loginVC;

        private AvatarCustomizationVC avatarCustomizationVC;
        private CentralMenuVC centralMenuVC;
        GeneralSettingsView generalSettingsView;
        GrabSettingsView grabSettingsView;
        MeasureView measureView;
        PaintView paintView;
        SketchView sketchView;
        ToursView toursView;
        AudioSettingsView audioSettingsView;

        /// <summary>
        /// Entries are added with Dictionary.Add, which throws on an existing key, so Init must run
        /// only once per instance.
        /// </summary>
        Dictionary<string, IView> viewRegistry = new Dictionary<string, IView>();
        /// <summary>
        /// Created on the first RegisterFacet call; while it is null, focus updates are ignored.
        /// </summary>
        Dictionary<string, IFacet> facetDict;
        PersonRelator personRelator;
        Dictionary<Type, Func<IView>> defaultViewConstructors;

        /// <summary>
        /// True until the first PersonUpdated is handled, so that update applies the full property
        /// set instead of only the changes.
        /// </summary>
        bool brandNew = true;
        /// <summary>
        /// Holds the ghost state already applied, so the P handler hides or reshows the object only
        /// on a transition.
        /// </summary>
        protected bool isGhost;
        private string route;
        WildspaceController.PlatformMode platformMode;

        /// <summary>
        /// Port_OnPersonUpdate and PerformCallback dispatch through this table; keys without an
        /// entry are skipped, apart from the tool keys T1, T2 and T3.
        /// </summary>
        private readonly Dictionary<string, Action<ISerializer>> callbacks = new Dictionary<string, Action<ISerializer>>();

        public override SpaceVC space => _space;
        public string spaceId => space.id;
        public string id { get; private set; }
        public bool isClone { get; private set; }
        public bool isSelf { get; private set; }
        public float localScale { get { return transform.localScale.y; } }
        public float scale { get { return transform.lossyScale.y; } }
        public Port.Person data => port.GetPerson(id);
        public bool inWorkshop => roomVC.inWorkshop;
        /// <summary>
        /// Both "-" and the empty id count as not logged in; Init uses this to decide whether the
        /// local person gets a login panel.
        /// </summary>
        public bool isLoggedIn => id != "-" && id != "";
        public bool isInWelcomeSpace => space.isWelcomeSpace;
        public Tool.Mode toolMode => space.toolMode;
        public bool canEdit { get; private set; }

        /// <summary>
        /// base.Init must come first because port and space are used right after it. Only the keys
        /// registered here have any effect when person data arrives.
        /// </summary>
        public void Init(SpaceVC space, string id, bool isClone = false, Transform workshopT = null, Transform spaceViewT = null)
        {
            base.Init(space);
            this.brandNew = true;
            this.person = this;

            this.name = "PersonVC_" + spaceId + "_" + id;
            this.id = id;
            // Used as the subscription key for person updates in CreateEvents, and removed again
            // in OnDestroy.
            this.route = this.port.GetDeviceRoute(id);
            this.isClone = isClone;
            this.isSelf = id == port.deviceid;


            head.Init(this);
            hands.Init(this);
            avatar.Init(this);
            toolManager.Init(this);
            roomVC.Init(this, workshopT, spaceViewT);
            roomVC.OnDataUpdated += OnRoomDataUpdated;

            configVoiceFalloffSymmety.OnChanged += OnToggleFalloffSymmetry;
            // Runs once now so the listener-scale subscription and the speaker falloff match the
            // current config value, not only after it changes.
            OnToggleFalloffSymmetry();

            CreateEvents();

            // Pr sets canEdit and copies it to whatever tool the head and each hand hold at this
            // moment; a slot with no tool is skipped.
            callbacks["Pr"] = (data) =>
            {
                BoolSerializer s = (BoolSerializer)data;
                canEdit = s.state;
                if (head.tool != null)
                {
                    head.tool.canEdit = canEdit;
                }
            
                if (hands.hand1.tool != null)
                {
                    hands.hand1.tool.canEdit = canEdit;
                }
            
                if (hands.hand2.tool != null)
                {
                    hands.hand2.tool.canEdit = canEdit;
                }
            };

            // The avatar's head visibility is set from head.activeInSpace after the new data is
            // applied.
            callbacks["H"] = (data) => { DeviceSerializer s = (DeviceSerializer)data; head.SetData(s); avatar.SetHeadActive(head.activeInSpace); };
            callbacks["H1"] = (data) => { hands.hand1.SetData((DeviceSerializer)data); };
            callbacks["H2"] = (data) => { hands.hand2.SetData((DeviceSerializer)data); };
            callbacks["Hs"] = (data) => { head.SetSpaceData((StringSerializer)data); };
            callbacks["H1s"] = (data) => { hands.hand1.SetSpaceData((StringSerializer)data); };
            callbacks["H2s"] = (data) => { hands.hand2.SetSpaceData((StringSerializer)data); };
            callbacks["N"] = (data) => { string s = ((StringSerializer)data).value; avatar.SetName(s); };
            callbacks["C"] = (data) => { avatar.SetAvatarColor(data as AvatarColorSerializer); };
            // The local isGhost is the new state and this.isGhost the previous one. Entering ghost
            // mode deactivates the object unless isMine, leaving it reactivates the object, and a
            // repeat of the same mode changes nothing. The avatar's platform is set only outside
            // ghost mode, and only while the avatar is active in the hierarchy.
            callbacks["P"] = (data) =>
            {
                platformMode = (WildspaceController.PlatformMode)((IntSerializer)data).state;
                var isGhost = platformMode == WildspaceController.PlatformMode.GHOST;

                if (isGhost)
                {
                    if (!this.isGhost)
                    {
                        gameObject.SetActive(isMine);
                        this.isGhost = true;
                    }
                }
                else if (this.isGhost)
                {
                    gameObject.SetActive(true);
                    this.isGhost = false;
                }

                if (!isGhost && avatar.gameObject.activeInHierarchy)
                {
                    avatar.SetPlatform(platformMode, false);
                }
            };
            callbacks["A"] = avatar.OnAvatarDescription;

            // Clones lose every child collider and return here, so they get none of the channels,
            // menus, panels or views below and only the handlers registered so far.
            if (isClone)
            {
                Collider[] cs = gameObject.GetComponentsInChildren<Collider>();
                for (int i = 0; i < cs.Length; i++) Destroy(cs[i]);
                return;
            }
            else if (isSelf)
            {
                foreach (var obj in hiddenOnSelf)
                {
                    obj.SetActive(false);
                }

                // These channels are opened only for this device's own person; for anyone else
                // they stay null, and the IPlayerController sends do nothing.
                addFocusChannel = port.msg.GetChannel<string>(id + "_af");
                remFocusChannel = port.msg.GetChannel<string>(id + "_rf");
                actionChannel = port.msg.GetChannel<PlayerAction>(id + "_act");
            }

            centralMenuVC = Instantiate(Singleton<WildspaceController>.Instance.globalAssets.centralMenuVC, transform, false);
            centralMenuVC.Init(this);
            callbacks["CMS"] = centralMenuVC.UpdateData;

            // CM v2
            viewRegistry.Add("AVUI", avatar);

            // The room key carries the space id as a prefix; for example, space "abc" listens on
            // "abcR".
            callbacks[spaceId + "R"] = (data) => { roomVC.UpdateData(data); };

            /* Portfolio */
            {
                portfolio = Instantiate(portfolioTemplate, transform, false);
                portfolio.Init(this);

                portfolioControlable.Init(id);

                callbacks["Pf"] = (data) => { portfolio.UpdateData(data); };
                callbacks["Pf_state"] = (data) => { portfolio.UpdateStateData(data); };
            }

            {
                // Added as a component on this object rather than instantiated from a template,
                // with its back reference set directly.
                avatarCustomizationVC = this.gameObject.AddComponent<AvatarCustomizationVC>();
                avatarCustomizationVC.personVC = this;
                callbacks["AvCS"] = avatarCustomizationVC.UpdateData;
            }


            /* Quick Access bar */
            {
                quickAccess = Instantiate<QuickAccessVC>(quickAccessTemplate, transform, false);
                quickAccess.Init(this);

                callbacks["Qa"] = (data) => { quickAccess.UpdateData(data); };
                callbacks["Qa_o_"] = (data) => { quickAccess.UpdateStateData(data); };
            }


            /* Portal */
            {
                portal = Instantiate<PortalVC>(portalTemplate, transform, false);
                portal.Init(this);

                callbacks["Po"] = (data) => { portal.UpdateData(data); };
            }

            /* Peoples Mover */
            {
                mover = Instantiate<PeopleMoverVC>(moverTemplate, transform, false);
                mover.Init(this);

                callbacks["Pmo"] = (data) => { mover.UpdateData(data); };
            }

            /* Keyboard */
            {
                keyboard = Instantiate<KeyboardVC>(keyboardTemplate, transform, false);
                keyboard.Init(this);

                callbacks["Ke"] = (data) => { keyboard.UpdateData(data); };
            }

            /* Login (VR sign-in panel, typed on the keyboard above) */
            if (isSelf && !isLoggedIn)
            {
                // Reached only for this device's own person while the id is still "-" or empty.
                loginVC = Instantiate(Singleton<WildspaceController>.Instance.xrAssets.loginVCTemplate, transform, false).GetComponent<LoginVC>();
                loginVC.Init(this);
            }

            /* Items in focus */
            callbacks["F"] = (data) => { UpdateFocus(data); };

            // The people list is optional, and SELF is registered only when that list already has
            // an entry for this id.
            if (Singleton<WildspaceController>.Instance.TryGetInterface<IPeopleListView>("PEOPLE", out var peopleListView))
            {
                viewRegistry.Add("PEOPLE", peopleListView);

                if (peopleListView.TryGetPerson(id, out var personView))
                {
                    viewRegistry.Add("SELF", personView);
                }
            }

            /* General Settings */
            generalSettingsView = new GeneralSettingsView();
            viewRegistry.Add("UGS", generalSettingsView);
            callbacks["Gs"] = generalSettingsView.OnGeneralSettingsView;

            /* Grab Settings */
            grabSettingsView = new GrabSettingsView();
            viewRegistry.Add("UGRS", grabSettingsView);
            callbacks["GRs"] = grabSettingsView.OnGrabSettingsView;

            /* Measure Settings */
            measureView = new MeasureView();
            viewRegistry.Add("ME", measureView);

            /* Paint Settings */
            paintView = new PaintView();
            viewRegistry.Add("PA", paintView);

            /* Sketch Settings */
            sketchView = new SketchView();
            viewRegistry.Add("SK", sketchView);

            /* Tours Settings */
            toursView = new ToursView();
            viewRegistry.Add("TO", toursView);
            // One Ts payload reaches the measure, paint, sketch and tours views through
            // OnToolSettings.
            callbacks["Ts"] = OnToolSettings;

            /* Audio Settings */
            audioSettingsView = new AudioSettingsView();
            viewRegistry.Add("AUDS", audioSettingsView);
            callbacks["As"] = audioSettingsView.OnAudioSettingsSerializer;

            // Replays data already stored on this person through the same handlers so the new
            // views start from the current state.
            if(data is Port.Person pers)
            {
                this.PerformCallback(this.spaceId + "R", pers.GetData(this.spaceId + "R"));
                this.PerformCallback("Ki", pers.GetData("Ki"));
                this.PerformCallback("Pf", pers.GetData("Pf"));
                this.PerformCallback("Qa", pers.GetData("Qa"));
                this.PerformCallback("Po", pers.GetData("Po"));
                this.PerformCallback("It", pers.GetData("It"));
                this.PerformCallback("A", pers.GetData("A"));
            }
        }

        void Update()
        {
        }


        /// <summary>
        /// Calls the handler for cbid only when the data is non-null and a handler exists;
        /// otherwise it does nothing.
        /// </summary>
        void PerformCallback(string cbid, ISerializer s)
        {
            if (s != null && this.callbacks.TryGetValue(cbid, out var callback))
            {
                callback(s);
            }
        }

        bool needsEvents = false;

        /// <summary>
        /// Subscribes only while the object is active in the hierarchy; otherwise it sets
        /// needsEvents, and OnEnable subscribes later.
        /// </summary>
        void CreateEvents()
        {
            if (gameObject.activeInHierarchy)
            {
                port.msg.Add<PersonUpdated>(route, Port_OnPersonUpdate);
                port.msg.Add<WalkieLevels>("ws_WalkieLevel_" + id, Port_OnWalkieLevels);
                needsEvents = false;
            }
            else
                needsEvents = true;
        }

        void OnEnable()
        {
            if (needsEvents) CreateEvents();
        }

        /// <summary>
        /// Focus is cleared first so every focused facet gets its matching Decrement. The
        /// listener-scale handler is removed only when symmetry is on, matching when it was added,
        /// and the icon loader is disposed only if it was ever created.
        /// </summary>
        void OnDestroy()
        {
            ClearFocus();

            configVoiceFalloffSymmety.OnChanged -= OnToggleFalloffSymmetry;

            if (configVoiceFalloffSymmety.Value)
            {
                space.OnAudioListenerWorldScaleChanged -= OnListenerWorldScaleChanged;
            }

            if(userIconLoader != null)
            {
                userIconLoader.Dispose();
                userIconLoader = null;
            }

            port.msg.Remove<PersonUpdated>(route, Port_OnPersonUpdate);
            port.msg.Remove<WalkieLevels>("ws_WalkieLevel_" + id, Port_OnWalkieLevels);
        }

        private void Port_OnWalkieLevels(WalkieLevels levels)
        {
            OnVoiceLevels?.Invoke(levels);
            audioSettingsView?.OnWalkieLevels(levels);
        }

        void Port_OnPersonUpdate(PersonUpdated update)
        {
            update.Logger?.Log("OnPersonUpdate() id=" + update.Full.Id);

            // Example: a first update with keys N, C and H applies all three from Full; a later
            // update whose Changes hold only H runs just the H handler.
            var props = brandNew ? update.Full : update.Changes;
            brandNew = false;

            foreach (var cmd in props)
            {
                update.Logger?.Log("OnPersonUpdate() key=" + cmd.Key);
                if (callbacks.TryGetValue(cmd.Key, out var callback))
                {
                    callback(cmd.Value);
                }
                else
                if (cmd.Key == "T1" || cmd.Key == "T2" || cmd.Key == "T3")
                {
                    // T3 maps to the head, T1 to the first hand and T2 to the second. The tool is
                    // updated only while that device is active in the space.
                    DeviceVC device = cmd.Key == "T3" ? head : (cmd.Key == "T1") ? hands.hand1 : hands.hand2;
                    if (device.activeInSpace)
                    {
                        toolManager.UpdateTool(device, cmd.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Ids on whose facets this person holds a Focused increment. removeFocusList collects ids
        /// to drop, because the set cannot change while it is being enumerated.
        /// </summary>
        HashSet<string> focusList;
        List<string> removeFocusList;

        int focusListVersion = -1;

        /// <summary>
        /// Applies a new list by diffing it against focusList. Data that is not a
        /// VersionedStringListSerializer, or that repeats the last version, is ignored. Data that
        /// arrives before any facet registers is also ignored, and its version is not recorded.
        /// Example: focusList {a, b} and new list [b, c]: a is decremented and dropped, c is
        /// incremented and added, and b is left alone, giving {b, c}.
        /// </summary>
        void UpdateFocus(ISerializer _data)
        {
            if (facetDict == null)
            {
                return;
            }

            if (_data is VersionedStringListSerializer data && data.version != focusListVersion) 
            {
                focusListVersion = data.version;

                List<string> list = data.strings;
                int size = list.Count;

                if (focusList != null)
                {
                    foreach (var id in focusList)
                    {
                        if (!list.Contains(id))
                        {
                            RemoveFocus(id);
                            removeFocusList.Add(id);
                        }
                    }

                    for (int i = 0; i < size; ++i)
                    {
                        // Add returns false for ids already in the set, so only new ids are
                        // incremented.
                        if (focusList.Add(list[i]))
                        {
                            AddFocus(list[i]);
                        }
                    }

                    int removeFocusSize = removeFocusList.Count;
                    for (int i = 0; i < removeFocusSize; ++i)
                    {
                        focusList.Remove(removeFocusList[i]);
                    }

                    removeFocusList.Clear();
                }
                else
                {
                    focusList = new HashSet<string>(list);
                    removeFocusList = new List<string>();

                    for (int i = 0; i < size; ++i)
                    {
                        AddFocus(list[i]);
                    }
                }
                
            }
        }

        /// <summary>
        /// focusListVersion is kept, so a resend of the same version is still ignored afterwards.
        /// </summary>
        void ClearFocus()
        {
            if (focusList == null)
            {
                return;
            }

            foreach (string item in focusList)
            {
                RemoveFocus(item);
            }
            focusList.Clear();
        }

        /// <summary>
        /// Unknown ids and facets that are not IHighlightable are ignored. RemoveFocus makes the
        /// matching Decrement, so the two calls must stay paired.
        /// </summary>
        void AddFocus(string id)
        {
            if (facetDict.TryGetValue(id, out IFacet facet))
            {
                if (facet is IHighlightable highlightable)
                {
                    highlightable.Increment(HighlightState.Focused);
                }
            }
        }

        void RemoveFocus(string id)
        {
            if(facetDict.TryGetValue(id, out IFacet facet))
            {
                if (facet is IHighlightable highlightable)
                {
                    highlightable.Decrement(HighlightState.Focused);
                }
            }
        }

        /// <summary>
        /// Static, so every PersonVC shares one setting and one OnChanged event; it defaults to
        /// false.
        /// </summary>
        static ConfigBool configVoiceFalloffSymmety = Config.RegisterBool("Config.Audio.VoiceFalloffSymmetry", false, "Make falloff response symmetric between source and listener");

        /// <summary>
        /// Registers facet id of child staff GO.
        /// </summary>
        void IFacetRegistry.RegisterFacet(IFacet facet)
        {
            if(facetDict == null)
            {
                facetDict = new Dictionary<string, IFacet>();
            }

            // A facet that registers with an id already present replaces the earlier one.
            facetDict[facet.facetId] = facet;
        }

        /// <summary>
        /// Unregisters facet id of child staff GO.
        /// </summary>
        void IFacetRegistry.UnregisterFacet(IFacet facet)
        {
            if(facetDict == null)
            {
                return;
            }

            facetDict.Remove(facet.facetId);
        }

        /// <summary>
        /// The room's world x scale is used, or, with symmetry on, the larger of that and the
        /// listener's world scale. Example: room 2 and listener 5 give 5 with symmetry on and 2
        /// with it off.
        /// </summary>
        float CalcFalloffScale()
        {
            float scale = roomVC.transform.lossyScale.x;

            if (configVoiceFalloffSymmety.Value)
            {
                float listenerWorldScale = space.AudioListenerWorldScale;
                return Math.Max(scale, listenerWorldScale);
            }
            else
            {
                return scale;
            }                
        }

        void OnRoomDataUpdated()
        {
            head.speaker.FalloffScale = CalcFalloffScale();
        }

        void OnListenerWorldScaleChanged()
        {
            head.speaker.FalloffScale = CalcFalloffScale();
        }

        /// <summary>
        /// The subscription follows the config value, and the falloff is recomputed either way.
        /// </summary>
        void OnToggleFalloffSymmetry()
        {
            if (configVoiceFalloffSymmety.Value)
            {
                space.OnAudioListenerWorldScaleChanged += OnListenerWorldScaleChanged;
            }
            else
            {
                space.OnAudioListenerWorldScaleChanged -= OnListenerWorldScaleChanged;
            }

            OnListenerWorldScaleChanged();
        }
        private ContentTextureLoader userIconLoader;

        /// <summary>
        /// Builds the loader on first use: thumbnail tag, bilinear mipmapped textures bounded to
        /// 256 by 256, and a fallback icon. ContentId is taken from the user folder id on the first
        /// access where one is available, and is tried again on later accesses until then.
        /// </summary>
        private ContentTextureLoader UserIconLoader
        {
            get
            {
                if(userIconLoader == null)
                {
                    userIconLoader = new TaggedRefLoader(
                        tag: "thumbnail",
                        texParams: new Assets.TextureParams()
                        {
                            filter = FilterMode.Bilinear,
                            mipmap = true,
                            bounds = new Vector2Int(256, 256)
                        },
                        defaultTex: Singleton<WildspaceController>.Instance.globalAssets.fallbackUserIcon
                    );
                }

                if (userIconLoader.ContentId == null)
                {
                    var userFolderId = data?.GetUserFolderId();

                    if(userFolderId != null)
                    {
                        userIconLoader.ContentId = userFolderId;
                    }
                }

                return userIconLoader;
            }
        }

        public Texture2D UserIcon
        {
            get => UserIconLoader.Texture;
        }

        /// <summary>
        /// Adding a handler creates the loader if needed. Removing one never creates the loader and
        /// does nothing if it does not exist yet.
        /// </summary>
        public event Action<Texture2D> OnUserIconChanged
        {
            add => UserIconLoader.OnNewTexture += value;
            remove
            {
                if(userIconLoader != null)
                {
                    userIconLoader.OnNewTexture -= value;
                }
            }
        }

        public event Action<WalkieLevels> OnVoiceLevels;

        void OnToolSettings(ISerializer data)
        {
            measureView.OnMeasureView(data);
            paintView.OnPaintView(data);
            sketchView.OnSketchView(data);
            toursView.OnToursView(data);
        }

        /// <summary>
        /// Offset and scale are multiplied by the person's world scale. The head's forward is
        /// flattened, so head pitch is ignored, and looking straight up or down leaves a zero
        /// direction. offset.x runs along Cross(dir, up), which in Unity points to the head's left.
        /// Example: head facing +z, scale 1 and offset (1, 0, 2) give the head position plus (-1,
        /// 0, 2).
        /// </summary>
        public Transform GetRelativetoHeadTransform(Transform parent, string name, Vector3 offset, Vector3 scale, float pitch)
        {
            Transform t = new GameObject(name).transform;
            t.localScale = scale * this.scale;
            offset *= this.scale;

            var dir = head.transform.forward;
            dir.y = 0;
            dir = dir.normalized;

            t.position = head.transform.position
                + Vector3.Cross(dir, Vector3.up) * offset.x
                + Vector3.up * offset.y
                + dir * offset.z;

            t.rotation = Quaternion.LookRotation(dir, Vector3.up);
            t.Rotate(pitch, 0f, 0f, UnityEngine.Space.Self);
            // Assigning parent keeps the world position, rotation and scale computed above.
            t.parent = parent;

            return t;
        }

        private Channel<string> addFocusChannel;

        void IPlayerController.AddFocus(string id)
        {
            addFocusChannel?.Send(id);
        }

        private Channel<string> remFocusChannel;

        void IPlayerController.RemoveFocus(string id)
        {
            remFocusChannel?.Send(id);
        }

        private Channel<PlayerAction> actionChannel;

        void IPlayerController.DoAction(PlayerAction action)
        {
            actionChannel?.Send(action);
        }

        public bool IsLocal => isSelf && !isClone;

        /// <summary>
        /// A view registered under id is returned only when it is a T. Otherwise the lookup falls
        /// through to a constructor keyed by type T alone, with id ignored, and without one it
        /// returns default and false.
        /// </summary>
        bool _IPlayerController.TryGetView<T>(string id, out T view)
        {
            if(viewRegistry == null)
            {
                view = default;
                return false;
            }

            if (viewRegistry.TryGetValue(id, out IView instance))
            {
                if (instance is T t)
                {
                    view = t;
                    return true;
                }
            }

            if (defaultViewConstructors == null)
            {
                view = default;
                return false;
            }

            if(defaultViewConstructors.TryGetValue(typeof(T), out Func<IView> constructor))
            {
                view = (T) constructor();
                return true;
            }

            view = default;
            return false;
        }

        /// <summary>
        /// Controllers come from WildspaceController by id, and only for the local non-clone
        /// person; every other instance gets default and false.
        /// </summary>
        bool _IPlayerController.TryGetController<T>(string id, out T controller)
        {
            if (isSelf && !isClone)
            {
                return Singleton<WildspaceController>.Instance.TryGetInterface(id, out controller);
            }
            else
            {
                controller = default;
                return false;
            }
        }
    }
}
