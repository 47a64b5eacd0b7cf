/*
 * Owns the foreground space and a cache of background spaces, and builds each one from a work or
 * local template chosen by the id prefix. Navigation and message handlers go through
 * SwitchToSpace. It changes state, leaving the server space when moving away from WORK. It then
 * either asks the port to enter a work space, whose _enterspace reply calls MainSpaceSwitch, or
 * switches a local space at once. MainSpaceSwitch promotes a space from the cache to the
 * foreground. A pending export callback fires once the foreground space reports it has loaded and
 * the file registry is idle.
 */
using Port;
using System;
using UnityEngine;
using System.Collections.Generic;
using Wild.Assets;
using Object = UnityEngine.Object;

namespace Wild
{
    public class SpacesController : WildspaceComponent
    {

        #region States and controllers

        /// <summary>
        /// NONE applies only before the first switch; ids starting with "s." map to WORK and all
        /// other ids map to LOCAL.
        /// </summary>
        public enum State
        {
            NONE,
            WORK,
            LOCAL,
        }

        /// <summary>
        /// Returns null outside WORK state; otherwise looks up the WorkspaceVC on the foreground
        /// space.
        /// </summary>
        public WorkspaceVC currentWorkspace {
            get {
                if (state != State.WORK) return null;
                return foregroundSpace.GetComponent<WorkspaceVC>();
            }
        }

        public State state { get; private set; }
        public SpaceController foregroundSpace { get; private set; }
        /// <summary>
        /// Spaces that have been created but are not in the foreground, keyed by id. An entry is
        /// removed when that space becomes the foreground or is reported unloaded.
        /// </summary>
        private readonly Dictionary<string, SpaceController> backgroundSpaces = new Dictionary<string, SpaceController>();

        #endregion

        #region Prefabs
        [Header("Templates")]
        [SerializeField] private SpaceController workSpaceTemplate;
        [SerializeField] private SpaceController localSpaceTemplate;
        #endregion
        /// <summary>
        /// This flag and spaceLoadingId are reset by each SwitchToSpace, so OnSpaceLoaded acts only
        /// once and only for the space being loaded.
        /// </summary>
        private bool finishedInitialLoad;
        private string spaceLoadingId;
        /// <summary>
        /// Set by GetSpaceForExport and cleared right after it is invoked, so each registered
        /// callback fires at most once.
        /// </summary>
        private Action<SpaceVC> spaceLoadedCallback = null;
        /// <summary>
        /// A navigation request deferred because it was not yet ready to enter; LoadInitialSpace
        /// consumes it.
        /// </summary>
        private Nav? nav = null;
        #region Life Cycle

        void Awake()
        {
            state = State.NONE;
            // Registers this instance globally; OnDestroy clears the reference again.
            Wildspace.spaces = this;
        }

        private void Start() {
            port.msg.Add<Port.Content>("_enterspace", OnEnterSpace);
            port.msg.Add<string, Port.Error>("_enterspaceerr", OnEnterSpaceError);
            port.msg.Add<string, Action>("ws_SpReqC", OnSpaceRequestCreate);
            port.msg.Add<string>("ws_SpReqS", OnSpaceRequestSwitch);
            port.msg.Add<string>("ws_SpUnloaded", OnSpaceUnloaded);
            port.msg.Add<string>("ws_SpLoaded", OnSpaceLoaded);
            WildspaceController.navManager.OnNav += OnNav;
        }

        /// <summary>
        /// Unsubscribes in the reverse order of Start, using the same keys and delegates.
        /// </summary>
        private void OnDestroy() {
            WildspaceController.navManager.OnNav -= OnNav;
            port.msg.Remove<string>("ws_SpLoaded", OnSpaceLoaded);
            port.msg.Remove<string>("ws_SpUnloaded", OnSpaceUnloaded);
            port.msg.Remove<string>("ws_SpReqS", OnSpaceRequestSwitch);
            port.msg.Remove<string, Action>("ws_SpReqC", OnSpaceRequestCreate);
            port.msg.Remove<string, Port.Error>("_enterspaceerr", OnEnterSpaceError);
            port.msg.Remove<Port.Content>("_enterspace", OnEnterSpace);
            Wildspace.spaces = null;
        }
        
        /// <summary>
        /// Work spaces can be entered only after a successful login; local spaces are always ready.
        /// </summary>
        bool ReadyToEnter(string spaceId)
        {
            State spaceState = StateForId(spaceId);
            if (spaceState == State.WORK)
            {
                return port.loginState.state == LoginState.State.LoginSuccess;
            } else {
                return true;
            }
        }
        
        #endregion
        /// <summary>
        /// An empty id is ignored. When not ready, the request is stored and replaces any earlier
        /// deferred one.
        /// </summary>
        void OnNavEnterSpace(Nav nav) {
            string spaceId = nav.wid;
            if(String.IsNullOrEmpty(spaceId))
                return;
            
            if (ReadyToEnter(spaceId)) {
                SwitchToSpace(spaceId);
            } else {
                this.nav = nav;
            }
        }

        /// <summary>
        /// Only the "enter" action is handled; other navigation actions are ignored.
        /// </summary>
        void OnNav(Nav nav) {
            switch (nav.action) {
                case "enter": OnNavEnterSpace(nav); break;
            }
        }

        /// <summary>
        /// A deferred navigation takes priority, and spaceId is then ignored. If that navigation is
        /// still not ready, it is dropped without switching.
        /// </summary>
        public void LoadInitialSpace(string spaceId)
        {
            if(nav != null){
                if(!String.IsNullOrEmpty(nav.Value.wid)){
                    if (ReadyToEnter(nav.Value.wid)) {
                        SwitchToSpace(nav.Value.wid);
                    }
                }
                nav = null;
            }else {
                SwitchToSpace(spaceId);
            }
        }

        void OnSpaceUnloaded(string spaceId) {
            RemoveBackgroundSpace(spaceId);
        }

        #region Messages
        /// <summary>
        /// Promotes the entered content's space to the foreground, then forwards the content as
        /// ws_EntrSp.
        /// </summary>
        void OnEnterSpace(Port.Content content) {
            MainSpaceSwitch(content.id);

            // notify platform
            port.msg.Send("ws_EntrSp", content);
        }

        void OnEnterSpaceError(string space, Port.Error error) {
            SnackbarOptions options = new SnackbarOptions {
                message = "Can't enter space",
                snackbarType = SnackbarOptions.SnackbarType.Error
            };
            port.msg.Send("WS_ShowSnackbar", options);
        }
        #endregion

        #region Switching
        void OnSpaceRequestCreate(string spaceID, Action callback) {
            GetOrCreateSpace(spaceID, callback);
        }

        /// <summary>
        /// Returns the foreground space if the id matches, otherwise a cached background space, and
        /// in both cases invokes the callback at once. Otherwise it instantiates a template and
        /// caches it before loading, so repeated requests during the query reuse the same instance.
        /// </summary>
        SpaceController GetOrCreateSpace(string spaceID, Action callback = null) {
            if (foregroundSpace != null && foregroundSpace.id == spaceID) {
                SpaceController space = foregroundSpace;
                callback?.Invoke();
                return space;
            }
            SpaceController result;
            if (backgroundSpaces.TryGetValue(spaceID, out result)) {
                callback?.Invoke();
                return result;
            }

            State type = StateForId(spaceID);
            SpaceController template;
            if (type == State.LOCAL) {
                template = localSpaceTemplate;
            } else {
                template = workSpaceTemplate;
            }

            // create
            SpaceController newSpace = Instantiate(template, transform, false);
            backgroundSpaces[spaceID] = newSpace;

            // Initialises both the SpaceController and its SpaceVC with the content id. It sends
            // either an error or ws_SpCreated, and the callback runs in both cases.
            Action<Port.QueryContentResponse> processor = delegate (Port.QueryContentResponse resp) {
                newSpace.Init(resp.contentid);
                newSpace.gameObject.GetComponent<SpaceVC>().Init(resp.contentid);
                if (!resp.error.IsOk) {
                    string str = resp.error.ErrorString();
                    port.msg.Send(VCComponent.ErrorPath(resp.contentid), new VCError("Unable to Load Space: " + resp.contentid + " (" + str + ")"));
                } else {
                    port.msg.Send("ws_SpCreated", newSpace);
                }

                callback?.Invoke();
            };


            // Local spaces skip the server query: a synthetic OK response is processed
            // synchronously, so the callback has already fired before the method returns.
            if (type == State.LOCAL) {
                processor(new QueryContentResponse(spaceID, null, Error.ok));
            } else {
                port.QueryContent(spaceID, processor, null);
            }

            return newSpace;
        }

        /// <summary>
        /// For example, "s.abc" gives WORK and "room1" gives LOCAL.
        /// </summary>
        public State StateForId(string id) {
            if (id.StartsWith("s.")) {
                return State.WORK;
            } else {
                return State.LOCAL;
            }
        }

        /// <summary>
        /// Switching to the current foreground space does nothing. Otherwise the state changes
        /// first, which may leave the current work space, and the load flags are reset.
        /// </summary>
        void SwitchToSpace(string spaceID, Port.EnterSpaceOpts opts = default(Port.EnterSpaceOpts)) {
            if (foregroundSpace != null && foregroundSpace.id == spaceID) {
                return;
            }

            SwitchState(StateForId(spaceID));

            finishedInitialLoad = false;
            spaceLoadingId = spaceID;
            // For WORK the foreground changes only when the _enterspace message arrives; for LOCAL
            // it changes immediately.
            if (state == State.WORK) {
                port.EnterSpace(spaceID, opts);
            } else {
                // we have to tell it to create it locally
                MainSpaceSwitch(spaceID);

            }
        }

        /// <summary>
        /// Returns true only when the state actually changed; leaving WORK tells the port to leave
        /// the space.
        /// </summary>
        bool SwitchState(State newState) {
            if (newState != state) {
                State was = state;
                if (was == State.WORK) {
                    port.LeaveSpace();
                }
                state = newState;

                return true;

            } else {
                return false;
            }

        }

        /// <summary>
        /// GetOrCreateSpace may have put the space in the cache, so it is removed there to live
        /// only as the foreground. The previous foreground is not added back to the cache.
        /// </summary>
        void MainSpaceSwitch(string spaceID) {
            SpaceController newSpace = GetOrCreateSpace(spaceID, null);

            RemoveBackgroundSpace(spaceID);
            foregroundSpace = newSpace;
            port.msg.Send("ws_SpSwitch", spaceID);
        }

        /// <summary>
        /// Forwards to SwitchToSpace, where the id prefix still decides WORK or LOCAL.
        /// </summary>
        void SwitchToWorkspace(string spaceID, Port.EnterSpaceOpts opts = default(Port.EnterSpaceOpts)) {
            SwitchToSpace(spaceID, opts);
            return;


        }

        void RemoveBackgroundSpace(string spaceID) {
            backgroundSpaces.Remove(spaceID);
        }

        void OnSpaceRequestSwitch(string spaceID) {
            SwitchToWorkspace(spaceID);
        }

        /// <summary>
        /// this is big. We wait for the space AND its materials to load.
        /// </summary>
        /// <param name="spaceId"></param>
        void OnSpaceLoaded(string spaceId) {
            // Ignores repeated reports, reports for other spaces, and reports arriving before the
            // loading space has become the foreground.
            if (finishedInitialLoad || spaceId != spaceLoadingId || spaceId != foregroundSpace.id) {
                return;
            }

            finishedInitialLoad = true;
            // While the file registry is busy, the callback waits for the not-busy listener;
            // otherwise it fires now.
            if (Wildspace.fileRegistry.IsBusy()) {
                StartAssetWaiting();
            } else {
                InvokeSpaceLoadedCallback();
            }
        }

        void InvokeSpaceLoadedCallback() {
            spaceLoadedCallback?.Invoke(foregroundSpace.GetComponent<SpaceVC>());
            spaceLoadedCallback = null;
        }


        /// <summary>
        /// Removes any listener left by an earlier wait first, so an old wait cannot fire this new
        /// callback early.
        /// </summary>
        public void GetSpaceForExport(string spaceID, Action<SpaceVC> spaceLoadedCallback) {
            Wildspace.fileRegistry.RemoveBusyListener(OnAssetsNotBusy);
            // this is the code path when saving
            // so we should be in our own space, but
            // whatever -- just want to make sure
            if (foregroundSpace != null && foregroundSpace.id == spaceID) {
                // maybe we *are* ready
                if (finishedInitialLoad && !Wildspace.fileRegistry.IsBusy()) {
                    spaceLoadedCallback(foregroundSpace.GetComponent<SpaceVC>());
                    return;
                }
                // not ready, wait for it
                this.spaceLoadedCallback = spaceLoadedCallback;
                // If loading has not finished, OnSpaceLoaded will later either start the wait or
                // invoke the callback.
                if (finishedInitialLoad) {
                    StartAssetWaiting();
                }
                return;
            }

            // For any other space, the callback is stored and the space is joined without
            // notification; OnSpaceLoaded completes the request.
            this.spaceLoadedCallback = spaceLoadedCallback;

            // otherwise, the user is in the 'wrong' space.
            // go ahead and dupe
            Port.EnterSpaceOpts opts = new Port.EnterSpaceOpts { mode = Port.EnterSpaceOpts.Mode.JOIN_NO_NOTIF };
            SwitchToWorkspace(spaceID, opts);

        }

        public void StartAssetWaiting() {
            Wildspace.fileRegistry.AddBusyListener(OnAssetsNotBusy);
        }

        public void OnAssetsNotBusy() {
            InvokeSpaceLoadedCallback();
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to these helpers are compiled away unless
        /// SPACES_CONTROLLER_LOG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("SPACES_CONTROLLER_LOG")]
        private void Log(object message) {
            Debug.Log(message);
        }

        [System.Diagnostics.Conditional("SPACES_CONTROLLER_LOG")]
        private void LogWarning(object message) {
            Debug.LogWarning(message);
        }
    }
        #endregion
}
