/*
 * Lays out the web menu screen, the navigation bar and the space view inside this rect, and
 * presents the modal popup and snackbars. Init must be called once: it creates the platform's nav
 * bar, may put an AR permissions screen first, and subscribes to login, operation and bus events
 * that OnDestroy removes. Space messages drive windowTo and navBarTo, which tween the shared
 * windowPos and navbarPos fractions; UpdateLayout turns these into positions and broadcasts
 * overlay changes. Exports run as a chain of callbacks from the request, through the content
 * query, space load and export task, to a finishing modal or snackbar.
 */
using Port;
using System;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.Assertions;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Wild.Unity;
using DigitalRuby.Tween;
using static Wild.WebScreen;

namespace Wild
{
    public class ScreenUI : WildUIBehaviour
    {
        const bool DefaultVisibility = true;
        /// <summary>
        /// This is the time for a full slide, and windowTo scales it by distance, so moving
        /// windowPos from 0.4 to 1 takes 0.3 s.
        /// </summary>
        const float WindowTransitionTime = 0.5f;
        /// <summary>
        /// Because this is zero, nav bar tweens finish at once.
        /// </summary>
        const float NavbarTransitionTime = 0f;

        [Header("Templates")]
        [SerializeField] ScreenPopup popupTemplate;
        [SerializeField] NavBarScreenVR navBarScreenTemplate;
        [SerializeField] NavBarScreenAR arNavBarScreenTemplate;
        [SerializeField] MobileAppPermissionsScreen arPermissionsTemplate;

        [Header("References")]
        public WebScreen webScreen;
        public RectTransform webScreenRT;

        public GameObject menuView; // The whole wildspace clickable screen, including navbar, in wildspace
        public ModalPopup modalPopup;
        public SnackbarManager snackbarManager;

        private MobileAppPermissionsScreen arPermissions;

        private NavBarScreenBase navBarScreen;
        private RectTransform navBarScreenRT;

        private RectTransform navBarRT;
        /// <summary>
        /// UpdateLayout enables the space view only while the menu window sits above the nav bar
        /// height.
        /// </summary>
        public readonly Display spaceView = new Display();

        bool log = false;

        public Port.Progress modalProgress;

        public ScreenController controller { get; private set; }
        /// <summary>
        /// Both values run from 0 to 1 and are only written by tween callbacks. navbarPos 1 means
        /// the nav bar is shown. windowPos 1 means the menu has slid out, and 0 means it covers the
        /// space.
        /// </summary>
        float navbarPos = 0;
        float windowPos = 0;
        /// <summary>
        /// This is the last requested menu state, and it matches windowPos 0 at start. windowTo
        /// compares against it instead of the animated position.
        /// </summary>
        bool menuVisibleTarget = true;

        /// <summary>
        /// The height of this object's rect is read fresh on each layout; the cast needs the
        /// transform to be a RectTransform.
        /// </summary>
        float windowMax { get { return ((RectTransform)transform).rect.height; } }

        /// <summary>
        /// It is static and starts true, matching windowPos 0, so ws_showMenu is only sent once the
        /// menu actually slides away or back.
        /// </summary>
        public static bool mainMenuOverlayed { get; private set; } = true; 

        // Called externally
        public void Init(ScreenController controller)
        {
            this.controller = controller;
            webScreen.Init(this);

            // In AR the web screen is shown here only when no permissions screen was needed;
            // otherwise HidePermissionsScreen shows it later.
            if(WildspaceController.platformMode == WildspaceController.PlatformMode.AR)
            {
                Debug.Log("Creating AR Screen");
                CreateNavBar(arNavBarScreenTemplate);

                if(!CreateARPermissionsScreen())
                    ShowWebScreen();
            }
            else
            {
                CreateNavBar(navBarScreenTemplate);
            }        

            // The nav bar starts hidden; entering a space or an unsuppress message shows it.
            ShowNavBar(false);

            port.OnLoginStateChanged += Port_OnLoginStateChange;

            // Messages which control screen visibility
            port.msg.Add<Port.Content>("ws_EntrSp", OnEnterSpace);
            port.msg.Add<string>("ws_SpReqS", OnSpaceRequest);
            port.msg.Add<Port.Content>("_leavespace", OnLeaveSpace);
            port.msg.Add<ExportRequestParams>("ws_SpReqE", OnSpaceRequestExport);
            port.msg.Add<SnackbarOptions>("WS_ShowSnackbar", OnShowSnackbar);
            port.msg.Add<bool>("ws_NavBarSuppressed", OnNavBarSuppressed);

            // Blocking operation presented to the user.
            port.OnBeginOperation += OnBeginOperation;
            port.OnEndOperation += OnEndOperation;

            if (log) Debug.Log("Screen Initialized");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            port.OnEndOperation -= OnEndOperation;
            port.OnBeginOperation -= OnBeginOperation;
            port.OnLoginStateChanged -= Port_OnLoginStateChange;
            port.msg.Remove<Port.Content>("ws_EntrSp", OnEnterSpace);
            port.msg.Remove<string>("ws_SpReqS", OnSpaceRequest);
            port.msg.Remove<Port.Content>("_leavespace", OnLeaveSpace);
            port.msg.Remove<ExportRequestParams>("ws_SpReqE", OnSpaceRequestExport);
            port.msg.Remove<SnackbarOptions>("WS_ShowSnackbar", OnShowSnackbar);
            port.msg.Remove<bool>("ws_NavBarSuppressed", OnNavBarSuppressed);
        }

        private void OnLeaveSpace(Content space)
        {
            ShowNavBar(false);
        }

        private void OnNavBarSuppressed(bool suppress)
        {
            // Unsuppressing still goes through ShowNavBar, which refuses while no space id is set.
            if (suppress)
            {
                ShowNavBar(false);
                return;
            }

            ShowNavBar(true);
        }

        private void OnSpaceRequest(string spaceId)
        {
            // An empty id or WELCOME brings the menu up without the nav bar. A request for the
            // space already entered slides the menu away, and any other id changes nothing here.
            if (spaceId == "" || spaceId == "WELCOME")
            {
                ShowMenuWindow();
                return;
            }

            if (spaceId == port.spaceid) {
                HideMenuWindow();
            }
        }

        private void OnEnterSpace(Content content)
        {
            if(!modalPopup.gameObject.activeSelf) // When the modal is up don't animate away the nav bar. The modal menus are treated as progressive notifications
            {
                ShowNavBar(true);
                HideMenuWindow();
            }
        }

        public void ShowModalPopup(string message, string subMessage, string progressChannel= null, 
            string actionText = null, Action action = null, bool retainProgress = false)
        {
            // Without retainProgress the previous progress display is reset. Every other field is
            // overwritten, so passing null clears an earlier action.
            if(!retainProgress) modalPopup.ResetProgress();
            modalPopup.messageText = message;
            modalPopup.subMessageText = subMessage;
            modalPopup.progressChannel = progressChannel;
            modalPopup.actionText = actionText;
            modalPopup.action = action;
            modalPopup.gameObject.SetActive(true);
        }

        public void HideModalPopup()
        {
            // Only the message and the progress channel are cleared; the next ShowModalPopup
            // overwrites the rest.
            modalPopup.messageText = "";
            modalPopup.progressChannel = null;
            modalPopup.gameObject.SetActive(false);
        }

        private void OnSpaceExportFinished(WildTask task, string filename, ExportRequestParams erp)
        {            
            // The export is ended before the outcome is checked, so success and failure both
            // release it.
            Jalvofen.Singleton<WildspaceController>.Instance.EndExport();

            if (task.status==WildTask.Status.Success)
            {
                switch(erp.mode)
                {
                    case ExportRequestMode.Space:
                        HideModalPopup();
                        var successOpt = new SnackbarOptions();
                        successOpt.message = task.statusMessage;
                        successOpt.hasPrimaryLink = true;
                        successOpt.primaryLinkText = "Open Folder";
                        successOpt.snackbarType = SnackbarOptions.SnackbarType.Success;

                        // filename is captured, so the link opens the folder of this export's
                        // file.
                        snackbarManager.CreateSnackbar(successOpt).onPrimaryLink += () =>
                        {
                            OS.OpenFolder(filename);
                        };

                        // A system toast is added only when the app lacks focus and the platform
                        // supports notifications.
                        if(!Application.isFocused && Notifications.Supported)
                        {
                            var input = Notifications.NewToastInput();
                            input.SetText(task.statusMessage);
                            Notifications.SendToast(input);
                        }
                    break;

                    case ExportRequestMode.Comments:
                        // Comments exports keep the modal up with a Close button. retainProgress
                        // keeps the progress display started in StartExportModalParams.
                        var modalParams = FinishedExportModalParams(erp);
                        ShowModalPopup(modalParams.message, modalParams.subMessage, modalParams.progressChannel,
                            "Close", HideModalPopup,
                            retainProgress: modalParams.retainProgress);
                    break;
                }                
            }
            else 
            {
                HideModalPopup();
                var errorOpt = new SnackbarOptions();
                errorOpt.message = task.statusMessage;
                errorOpt.snackbarType = SnackbarOptions.SnackbarType.Error;
                snackbarManager.CreateSnackbar(errorOpt);

                // statusData may carry the exception; it is rethrown only after the popup,
                // snackbar and toast are shown.
                var rethrowError = task.statusData as Exception;

                if(!Application.isFocused && Notifications.Supported)
                {
                    var input = Notifications.NewToastInput();
                    input.SetText(task.statusMessage);
                    Notifications.SendToast(input);
                }

                if (rethrowError != null)
                    throw(rethrowError);
            }            
        }

        private void OnSpaceRequestExport(ExportRequestParams erp)
        {
            // This gives the filename prompt a default name.
            if (string.IsNullOrEmpty(erp.name))
                erp.name = "Space";

            switch(erp.mode)
            {
                case ExportRequestMode.Space:
                    // The content query runs even when the prompt is cancelled. The cancelled flag
                    // is carried along and checked in OnExportFilenameChosen.
                    ContentExporter.PromptForFilename(erp.name, erp.mode, (cancelled, filename) =>
                    {
                        port.QueryContentTree(erp.id, (Port.QueryContentResponse resp) =>
                        {
                            OnSpaceExportQueryFinished(resp, cancelled, filename, erp);
                        });
                    });
                break;

                case ExportRequestMode.Comments:
                    port.QueryContentTree(erp.id, (Port.QueryContentResponse resp) =>
                    {
                        // There is no prompt here. It passes cancelled as false and the fixed name
                        // "cloud", which satisfies the non-empty check in OnExportFilenameChosen.
                        OnSpaceExportQueryFinished(resp, cancelled:false, "cloud", erp);
                    });
                break;
            }
        }

        private void OnSpaceExportQueryFinished(Port.QueryContentResponse resp, 
            bool cancelled, string filename, ExportRequestParams erp)
        {
            // A failed query only writes a log entry; no modal is shown and the export does not
            // start.
            if (!resp.error.IsOk)
            {
                Debug.Log("Error " + resp.error.status);
                return;
            }

            // The id from the response, not erp.id, names the space that gets loaded.
            OnExportFilenameChosen(resp.contentid, cancelled, filename, erp);
        }

        private void OnExportFilenameChosen(string exportSpaceID, bool cancelled, string filename, ExportRequestParams erp)
        {            
            if (!cancelled && !String.IsNullOrEmpty(filename))
            {
                // These parameters are built before the popup is shown. For Comments this also
                // starts the modal progress and stores it in erp.progress, which the finished
                // modal reads.
                var startModalParams = this.StartExportModalParams(erp);
                ShowModalPopup(startModalParams.message, startModalParams.subMessage, startModalParams.progressChannel,
                    startModalParams.actionText, startModalParams.action);

                // This loads the space to export. The popup stays up until OnSpaceExportFinished
                // or a cancel hides it.
                Jalvofen.Singleton<WildspaceController>.Instance.BeginExport(exportSpaceID, (spaceVC) =>
                {
                    OnExportSpaceLoaded(spaceVC, filename, erp);
                });                
            }
        }

        private void OnExportSpaceLoaded(SpaceVC spaceVC, string filename, ExportRequestParams erp)
        {
            if (erp.mode == ExportRequestMode.Comments)
            {
                RunExportComments(spaceVC.viewT, erp);
                return;
            }

            var startExportTask = ContentExporter.CreateExportSpaceTask(filename, spaceVC.viewT, erp);
            // The finish handler is attached before Start, so it is in place whenever the task
            // ends.
            startExportTask.onFinished += (WildTask t) =>
            {
                OnSpaceExportFinished(t, filename, erp);
            };
            startExportTask.Start();            
        }

        private void RunExportComments(Transform spaceRoot, ExportRequestParams erp)
        {
            // Each comments export gets a new renderer object. OnFinished is set before
            // FetchComments so the result reaches OnSpaceExportFinished.
            var commentRenderer = new GameObject("Comment Renderer").AddComponent<CommentRenderer>();
            commentRenderer.OnFinished = OnSpaceExportFinished;
            commentRenderer.FetchComments(spaceRoot, erp);
        }

        private void OnDisconnected()
        {
            ShowMenuWindow();
        }

        private void Port_OnLoginStateChange(Port.LoginState loginState)
        {
            // Only a disconnect triggers a response: the menu comes back without the nav bar.
            if (loginState.state == Port.LoginState.State.Disconnected)
            {
                OnDisconnected();
            }
        }

        void OnShowSnackbar(SnackbarOptions options)
        {
            var snackInst = snackbarManager.CreateSnackbar(options);

            // Neutral and Success snackbars are only created. An Error snackbar gets a clickable
            // link only when it asks for one and has a negative duration, and clicking the link
            // hides the snackbar.
            switch (options.snackbarType)
            {
                case SnackbarOptions.SnackbarType.Neutral:
                case SnackbarOptions.SnackbarType.Success:
                    break;
                case SnackbarOptions.SnackbarType.Error:

                    if (options.hasPrimaryLink)
                    {
                        if (options.duration < 0)
                        {
                            snackInst.EnablePrimaryLink(options.primaryLinkText);
                            snackInst.onPrimaryLink += () =>
                            {
                                snackbarManager.HideSnackbar(snackInst);
                            };
                        }
                    }

                    break;
            }
        }

        void OnBeginOperation(Port.BeginOperationArgs args)
        {
            // Cfg may be null; the message then falls back to "Working" and no action is set.
            string message = args.Cfg?.message;
            string actionText = args.Cfg?.actionText;
            Action action = args.Cfg?.action;

            if(string.IsNullOrEmpty(message))
            {
                message = "Working";
            }
            // canCancel replaces any action from Cfg with a Cancel button that signals the
            // operation's cancellation.
            if(args.Cfg != null && args.Cfg.canCancel)
            {
                actionText = "Cancel";
                action = () => 
                {
                    args.Cancellation.Cancel();
                };
            }

            ShowModalPopup(message, "This may take a few moments, thank you for your patience", args.ProgressChannel, actionText, action);
        }

        void OnEndOperation(Port.EndOperationArgs args)
        {
            HideModalPopup();
        }

        Port.Progress StartModalProgress()
        {
            // The earlier modal progress is ended by name, so this field tracks at most one
            // "appmodal" progress at a time.
            if (modalProgress != null)
            {
                port.EndProgress(modalProgress.name);
            }
            modalProgress = port.StartProgress("appmodal");
            return modalProgress;
        }

        struct ModalParams
        {
            public string message;
            public string subMessage;
            public string progressChannel;
            public string actionText;
            public Action action;

            /// <summary>
            /// Only the finished-export modal sets this, so its progress display is not reset.
            /// </summary>
            public bool retainProgress;
        }

        ModalParams StartExportModalParams (ExportRequestParams erp)
        {
            ModalParams ret = new ModalParams();
            switch(erp.mode)
            {
                case ExportRequestMode.Comments:
                    erp.progress = StartModalProgress();
                    ret.message = "Exporting your Comments";
                    string nl = Environment.NewLine;
                    ret.subMessage = $"This will take a moment. We'll email a download link to{nl}{port.user.username}";
                    ret.progressChannel = erp.progress.channel;
                    ret.actionText = "Cancel Export";
                    // Cancel stops the export request and hides the modal.
                    ret.action = () => {
                        erp.Cancel();
                        OnModalCancelled();
                    };
                    break;

                // Space exports leave progressChannel, actionText and action null.
                default:
                    ret.message = "We're preparing your space for export";
                    ret.subMessage = "This may take a few moments, thank you for your patience";
                    break;
            }
            return ret;
        }

        ModalParams FinishedExportModalParams (ExportRequestParams erp)
        {
            ModalParams ret = new ModalParams();
            switch(erp.mode)
            {
                // Only Comments is filled in, and it is the only mode this is called for; for
                // other modes every field stays null or false.
                case ExportRequestMode.Comments:
                    ret.message = "Export Complete";
                    string nl = Environment.NewLine;
                    ret.subMessage = $"We're emailing a download link to{nl}{port.user.username}";
                    // ?. keeps the channel null when no progress was started.
                    ret.progressChannel = erp.progress?.channel;
                    ret.retainProgress = true;                    
                    break;
            }
            return ret;
        }

        void OnModalCancelled ()
        {
            HideModalPopup();
        }

        /// <summary>
        /// Makes the default space/wildspace visible
        /// </summary>
        public void HideMenuWindow()
        {
            if (log) Debug.Log("HideMenuWindow");
            windowTo(1, false);
        }

        /// <summary>
        /// Makes the default space/wildspace invisible
        /// </summary>
        public void ShowMenuWindow(bool enableNavBar=false)
        {
            if (log) Debug.Log("ShowMenuWindow");
            windowTo(0, enableNavBar);
            ShowNavBar(enableNavBar);
        }

        /// <summary>
        /// Makes the default navigation bar at the top... visible
        /// </summary>
        public void ShowNavBar(bool show)
        {
            if(show && string.IsNullOrEmpty(port.spaceid))
            {
                return; // Don't show the nav bar before we have any content.
            }
            navBarTo(show?1:0);
        }

        /// <summary>
        /// Animates the webscreen to a specified height, given a percentage from 1 to 0.
        /// 1=top of screen, or out. 0=bottom of screen or in.
        /// </summary>
        void windowTo(float target, bool minNavBar)
        {
            // 0 shows the menu and 1 hides it. A request for the state already targeted returns
            // early, so repeated messages do not restart the tween.
            if (target == 0) // Visible
            {
                if (menuVisibleTarget)
                    return;
                menuVisibleTarget = true;
            }
            else // hide
            {
                if (!menuVisibleTarget)
                    return;
                menuVisibleTarget = false;
            }

            navBarScreen.SetMenuState(menuVisibleTarget);
            // The tween starts from the current windowPos, so a reversal mid-slide continues from
            // where it is. For example, hiding from 0.4 tweens from 0.4 to 1 over 0.3 s with cubic
            // ease-out.
            navBarScreen.gameObject.Tween("win", windowPos, target, WindowTransitionTime * Math.Abs(target - windowPos),
                TweenScaleFunctions.CubicEaseOut,
                (t) =>
                {
                    windowPos = t.CurrentValue;
                    UpdateLayout();
                });
        }

        void navBarTo(float target)
        {
            // The bar is activated before it moves in; UpdateLayout deactivates it once its
            // position reaches 0.
            if (target > 0)
            {
                navBarScreen.ToggleShow(true);
            }

            navBarScreen.gameObject.Tween("nav", navbarPos, target, NavbarTransitionTime * Math.Abs(target - navbarPos),
            TweenScaleFunctions.CubicEaseOut,
            (t) =>
            {
                navbarPos = t.CurrentValue;
                UpdateLayout();
            });
        }

        void UpdateLayout()
        {
            float navbarSize;

            // Before CreateNavBar has run there is no bar, so its height counts as 0.
            if (navBarRT)
                navbarSize = navBarRT.rect.height;
            else
                navbarSize = 0;

            // Worked example with max 1000 and a bar height of 60. windowPos 1 puts the web screen
            // top at 1000, with the menu out. windowPos 0 and navbarPos 1 give 60, leaving the
            // bar's strip. windowPos 0.5 with navbarPos 1 gives 530.
            float max = windowMax;
            // Where the webscreen goes at max
            // Interpolate the position of the top of the webscreen from the max position to the bottom position
            var wt = windowPos * max + (1 - windowPos) * navbarPos * navbarSize;

            if (navBarScreenRT)
            {
                navBarScreenRT.anchoredPosition = new Vector2(0, wt - max);

                // wt reaches 0 only with windowPos 0 and the bar fully hidden or of zero height;
                // the bar is then deactivated.
                if(wt <= 0)
                {
                    navBarScreen.ToggleShow(false);
                }
            }
                

            // Set the layout
            webScreenRT.anchoredPosition = new Vector2(0, wt);
            // The web screen is shortened by the visible part of the bar height.
            webScreenRT.sizeDelta = new Vector2(0, -navbarPos * navbarSize);

            // With windowPos 0 and navbarPos 1, wt equals navbarSize, so the space view stays
            // disabled until the menu starts moving out.
            spaceView.Enabled = (wt - navbarSize) > 0;

            bool actuallyOverlayed = windowPos < 1f; // A weird way of getting this data but whatever.
            // Overlay is true for any windowPos below 1, including mid-slide; ws_showMenu is sent
            // only when this changes.
            if(actuallyOverlayed != mainMenuOverlayed)
            {
                mainMenuOverlayed = actuallyOverlayed;
                port.msg.Send("ws_showMenu", mainMenuOverlayed);
            }                
        }

        public void ToggleMenuOpen() {
            if (log) Debug.Log("ToggleMenuOpen");
            // The choice uses the target, not the animated position, so pressing mid-slide
            // reverses the slide; opening this way keeps the nav bar.
            if (menuVisibleTarget)
                HideMenuWindow();
            else
                ShowMenuWindow(true);
        }

        public void HidePermissionsScreen()
        {
            // Without a permissions screen this does nothing and leaves the web screen as it is.
            if(arPermissions != null)
            {
                Destroy(arPermissions.gameObject);                
                ShowWebScreen();
            }
        }

        void HideWebScreen()
        {
            webScreen.Hide(animate:false);
        }

        void ShowWebScreen()
        {
            webScreen.Show(animate:false);
        }

        // Used for resizing the webscreen when the window resizes
        protected override void OnRectTransformDimensionsChange()
        {
            // UpdateLayout checks the bar references, so this also runs before a bar exists.
            UpdateLayout();
        }

        #region Creating Stuff

        public ScreenPopup CreatePopup()
        {
            // The popup is placed under this object with worldPositionStays false, which keeps the
            // template's local layout.
            return Instantiate(popupTemplate, this.transform, false);
        }

        private void CreateNavBar(NavBarScreenBase template)
        {
            // The bar is parented to the web screen, so it moves with it; the layout is refreshed
            // at once so the new bar height is used.
            navBarScreen = Instantiate(template, webScreen.transform);
            navBarScreen.Init(this);
            navBarScreenRT = (RectTransform)navBarScreen.transform;
            navBarRT = navBarScreen.GetBarTransform();

            OnRectTransformDimensionsChange();
        }

        private bool CreateARPermissionsScreen()
        {
            // Returns true and hides the web screen when permission is not fully granted; Init
            // then leaves the web screen hidden.
            if (MobileAppPermissions.GetPermissionLevel() != MobileAppPermissions.PermissionLevel.GRANTED)
            {
                Debug.Log("Showing Permissions Screen");
                arPermissions = Instantiate(arPermissionsTemplate, this.transform);
                arPermissions.Init(this);
                HideWebScreen();
                return true;
            }else
            {
                return false;
            }
        }

        #endregion
    }

}
