/*
 * Connects a piece of browser content to an I3DBrowser created in Init. Content updates push
 * resolution and URL changes into the browser. URL changes from the browser are debounced and
 * written back as undoable navurl updates. A single attached virtual-screen cursor is turned into
 * focus, pointer, scroll and drag calls on every frame. The screen mapping used by the cursor is
 * rebuilt only when an update carries a resolution.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using Port;

namespace Wild {
	internal class BrowserVC : SpaceObjectVC,
		IPointerDownHandler,
		IPointerUpHandler,
		IPointerEnterHandler,
		IPointerExitHandler,
		IVirtualScreen {
		/// <summary>
		/// Screen-pixel distance the cursor must travel after a primary press before the press
		/// becomes a drag. Update compares it squared: 64 * 64 = 4096.
		/// </summary>
		const float dragPixelThreshold = 64.0f;
		/// <summary>
		/// Multiplied by the cursor's ScrollRate and Time.deltaTime in Update. It may be anything
		/// from zero up and defaults to 6.
		/// </summary>
		private static ConfigFloat configBrowserScrollRate = Config.RegisterFloat("Config.SpatialBrowser.ScrollRate", 6.0f,
			0.0f, float.PositiveInfinity,
			"Scroll rate for browser (wheel events per second)");
		/// <summary>
		/// Seconds without further URL changes before the browser's URL is copied back into the
		/// content.
		/// </summary>
		private const float UrlSyncDelay = 0.5f;
		/// <summary>
		/// Seconds after a LoadUrl call before Update checks, once, whether the load has completed.
		/// </summary>
		private const float UrlLoadWarningTime = 10.0f;
		 
		[SerializeField] private BoxCollider boxCollider = null;

		public override SpaceObject.Type contentType {
			get {
				return SpaceObject.Type.BROWSER;
			}
		}

		public override Port.Content3d content {
			get;
			protected set;
		}

		/// <summary>
		/// Null when the content is not a Port.Browser.
		/// </summary>
		private Port.Browser browserContent {
			get {
				return content as Port.Browser;
			}
		}

		private I3DBrowser browser;

		// BrowserVC could possibly serve 2D browsers too.
		protected override Wildspace.VisibilityClass visibilityClass {
			get {
				return Wildspace.VisibilityClass.Browser;
			}
		}

		protected override string visibilityClassLayerId {
			get {
				return "_browsers_";
			}
		}

		protected override string visibilityClassLayerName {
			get {
				return "Web Views";
			}
		}

		// Update state for managing the sync between the browser's current URL and that of the browser.
		private float urlSyncCountdown = 0.0f;
		/// <summary>
		/// Set by I3DBrowser_OnUrlChanged and cleared by Update once the countdown runs out and the
		/// sync has run.
		/// </summary>
		private bool urlDirty = false;
		/// <summary>
		/// Set with loadStartedTime when UpdateContent calls LoadUrl. Update clears it after the
		/// warning window, whether or not it warned.
		/// </summary>
		private bool urlLoading = false;
		private float loadStartedTime;
		
		/// <summary>
		/// Maps local collider space to browser pixels. It is assigned only in UpdateContent when
		/// xres or yres is set.
		/// </summary>
		private Matrix4x4 localToScreenMatrix;
		private IVirtualScreenCursor cursor;

		private Vector2 downPos;
		/// <summary>
		/// 0 means no primary press, 1 means pressed but within the drag threshold, and 2 means a
		/// drag has begun and Drag is sent every frame.
		/// </summary>
		private int dragState = 0;

		public override IBrowserCommander browserCommander {
			get {
				return browser as IBrowserCommander;
			}
		}

		public override Bounds GetBounds() {
			return boxCollider.bounds;
		}
		
		protected override Bounds ComputeLocalBounds() {
			return new Bounds(boxCollider.center, boxCollider.size);
		}

		/// <summary>
		/// A reset from BrowserAbilities clears navurl, so EffectiveURL falls back to the content's
		/// url.
		/// </summary>
		void Awake() {
			GetComponent<BrowserAbilities>().OnReset += ResetContentURL;
		}

		/// <summary>
		/// The browser is created and its URL event hooked before base.Init runs. UpdateContent,
		/// Update and the cursor handlers all use this.browser without a null check.
		/// </summary>
		public override void Init(SpaceVC space, Port.Content3d content, Port.Content3dUpdate update, Port.Content3d link3d, InitParams initParams = null) {
			this.browser = BrowserFactory.Create3DBrowser(transform);

			this.browser.OnUrlChanged += I3DBrowser_OnUrlChanged;
			
			base.Init(space, content, update, link3d, initParams);
		}

		protected override void OnDestroy() {
			base.OnDestroy();
		}

		// The Browser has requested to show or hide Chrome Dev Tools.
		void Event_ShowDevTools(bool show) {
			// Implementations that throw NotImplementedException only produce a logged error, so
			// the request does not propagate further.
			try {
				this.browser.EnableDevTools(show);
			} catch (System.NotImplementedException) {
				UnityEngine.Debug.LogError("Browser implementation does not support DevTools");
			}
		}

		/// <summary>
		/// Applies the base update first and then acts only on a BrowserUpdate.
		/// </summary>
		protected override void UpdateContent(Port.Content co, Port.ContentUpdate update) {
			base.UpdateContent(co, update);

			var browserUpdate = update as Port.BrowserUpdate;
			if (browserUpdate == null) return;

			// When either axis is set, both values are read and the collider is resized to a
			// 1-unit-high box. For 1920x1080 that box is about 1.778 wide.
			if (browserUpdate.xres.isSet || browserUpdate.yres.isSet) {
				int newResX = browserUpdate.xres.value;
				int newResY = browserUpdate.yres.value;
				this.browser.SetResolution(newResX, newResY);

				// Maintain aspect ratio of rendering space when configuring resolution.
				boxCollider.size = new Vector3((float)newResX / (float)newResY, 1.0f, 0.01f);

				// Translating by minus half the size moves the origin to a corner, and scaling by
				// -yres flips both axes into pixels. For 1920x1080, local (0.889, 0.5) maps to (0,
				// 0) and local (-0.889, -0.5) maps to (1920, 1080).
				var screenSpaceSize = boxCollider.size;

				// Map screenspace coordinates onto 2d-browser compatible space.
				this.localToScreenMatrix = Matrix4x4.Scale(new Vector3(-1, -1, 1) * newResY) * Matrix4x4.Translate(Vector2.Scale(screenSpaceSize, new Vector2(-0.5f, -0.5f)));
			}

			// The browser is loaded only if it is not already at the target. When the update
			// carries the browser's own URL, written back by SyncContentWithBrowserURL, no reload
			// happens.
			if (browserUpdate.url.isSet || browserUpdate.navurl.isSet) {
				string browserCurrent = this.browser.Url;
				string browserTarget = browserContent.EffectiveURL();

				if (URLsAreEquivalent(browserCurrent, browserTarget)) {
					UnityEngine.Debug.Log($"BrowserVC: Content updated but browser is already at \"{browserTarget}\"", this);
				} else {
					UnityEngine.Debug.Log($"BrowserVC: Content updated browser from \"{browserCurrent}\" to \"{browserTarget}\"", this);
					// Starts the slow-load window that Update checks.
					urlLoading = true;
					loadStartedTime = Time.time;
					browser.LoadUrl(browserTarget);
				}
			}
		}

		/// <summary>
		/// The undo action captures the content's current navurl before the redo update changes it.
		/// It is registered as a SETTING action before the redo is applied.
		/// </summary>
		void IssueContentUpdate(string newURL) {
			var undo = new BrowserUpdate();
			undo.id = browserContent.id;
			undo.navurl = browserContent.navurl;

			var redo = new BrowserUpdate();
			redo.id = browserContent.id;
			redo.navurl = newURL;

			UnityEngine.Debug.Log($"BrowserVC: Content navurl updated to \"{newURL}\"", this);
			Wildspace.Events.SendUndoRedoAction(port.msg, new ContentChangeAction(undo, redo, Wildspace.Actions.SETTING));
			port.UpdateAtomicContent(redo);
		}

		/// <summary>
		/// An empty navurl makes EffectiveURL fall back to the content's url.
		/// </summary>
		void ResetContentURL() {
			IssueContentUpdate(String.Empty);
		}

		// Called when the browser URL is deemed to be fixed.  If the browser's URL is deviant from the content properties,
		// an Undo Action is created and the Content is updated with the new value.
		void SyncContentWithBrowserURL() {
			// Does nothing when the content is not a Port.Browser.
			var content = this.browserContent;
			if (content == null) return;;
			var browserTarget = content.EffectiveURL();
			var browserCurrent = this.browser.Url;

			// If the URL is equivalent we don't want to issue a needless change this operation is affecting
			// another interested client.
			if (URLsAreEquivalent(browserTarget, browserCurrent)) {
				return;
			}
			UnityEngine.Debug.Log($"BrowserVC: Browser updated content from \"{browserTarget}\" to \"{browserCurrent}\"", this);

			IssueContentUpdate(browserCurrent);
		}
		
		/// <summary>
		/// Each change restarts the 0.5 s countdown. Redirects 0.1 s apart therefore cause one
		/// sync, 0.5 s after the last one.
		/// </summary>
		void I3DBrowser_OnUrlChanged(string newUrl) {
			// Subscribe to URL changes and initiate a countdown.  This lets the browser collapse several URL changes in a short
			// period into a single content update.

			this.urlDirty = true;
			this.urlSyncCountdown = UrlSyncDelay;
		}

		/// <summary>
		/// World space to collider-local space to browser pixels. It is passed to the cursor to get
		/// its screen position.
		/// </summary>
		private Matrix4x4 WorldToScreenMatrix {
			get {
				return this.localToScreenMatrix * transform.worldToLocalMatrix;
			}
		}

		/// <summary>
		/// Intentionally empty; browser input arrives through the attached IVirtualScreenCursor
		/// instead.
		/// </summary>
		void IPointerDownHandler.OnPointerDown(PointerEventData eventData) {
		}

		void IPointerUpHandler.OnPointerUp(PointerEventData eventData) {
		}
		
		void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) {
		}
		
		void IPointerExitHandler.OnPointerExit(PointerEventData eventData) {
		}

		/// <summary>
		/// Only one cursor can be attached at a time, so a second attach returns false until the
		/// first one detaches.
		/// </summary>
		bool IVirtualScreen.AttachCursor(IVirtualScreenCursor cursor) {
			if (this.cursor != null) return false;
			this.cursor = cursor;
			this.browser.Focus();
			cursor.OnButtonDown += IVirtualScreenCursor_OnButtonDown;
			cursor.OnButtonUp += IVirtualScreenCursor_OnButtonUp;
			return true;
		}

		/// <summary>
		/// Only the cursor that is attached can detach; any other cursor gets false.
		/// </summary>
		bool IVirtualScreen.DetachCursor(IVirtualScreenCursor cursor) {
			if (this.cursor == cursor) {
				// Ends a press or drag in progress while this.cursor is still set, because
				// OnButtonUp reads the cursor's position.
				if (this.dragState > 0) {
					IVirtualScreenCursor_OnButtonUp(0);
				}
				cursor.OnButtonDown -= IVirtualScreenCursor_OnButtonDown;
				cursor.OnButtonUp -= IVirtualScreenCursor_OnButtonUp;
				this.browser.Blur();
				this.cursor = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only button 0 is handled. The press position is stored so Update can measure the drag
		/// distance.
		/// </summary>
		private void IVirtualScreenCursor_OnButtonDown(int button) {
			if (button == 0) {
				this.dragState = 1;
				var pos = cursor.GetPosition(WorldToScreenMatrix);
				downPos = pos;
				this.browser.PointerDown(pos);
			}
		}

		/// <summary>
		/// Only button 0 resets dragState and sends PointerUp at the cursor's current screen
		/// position.
		/// </summary>
		private void IVirtualScreenCursor_OnButtonUp(int button) {
			if (button == 0) {
				this.dragState = 0;
				Vector2 pos = cursor.GetPosition(WorldToScreenMatrix);
				this.browser.PointerUp(cursor.GetPosition(WorldToScreenMatrix));
			}
		}

		// Dispatch any UI events (outside the event system)

		void Update() {
			// Scroll and move are sent on every frame while a cursor is attached. For example, a
			// press at (100, 100) with the cursor now at (150, 150) has a squared distance of
			// 5000, which exceeds 4096 and starts the drag.
			if (this.cursor != null) {
				Vector2 pos = cursor.GetPosition(WorldToScreenMatrix);
				this.browser.Scroll(configBrowserScrollRate.Value * cursor.ScrollRate * Time.deltaTime, pos);
				this.browser.PointerMove(pos);
				if (this.dragState == 1) {
					if (dragPixelThreshold * dragPixelThreshold < (pos - downPos).sqrMagnitude) {
						this.dragState = 2;
						this.browser.BeginDrag(pos);
					}
				} else if (dragState == 2) {
					this.browser.Drag(pos);
				}
			}

			// The sync runs on the first frame after the countdown drops below zero.
			if (urlDirty) {
				urlSyncCountdown -= Time.deltaTime;
				if (urlSyncCountdown < 0) {
					SyncContentWithBrowserURL();
					urlDirty = false;
				}
			}

			// Diagnose slow URL load
			if (urlLoading && Time.time - loadStartedTime > UrlLoadWarningTime) {
				// Warns only if LoadedUrl still differs from Url. urlLoading is cleared either
				// way, so each load is checked once.
				if (!URLsAreEquivalent(browser.LoadedUrl, browser.Url)) {
					Debug.LogWarning($"BrowserVC: Browser has been loading \"{browser.Url}\" from \"{browser.LoadedUrl}\" for more than {UrlLoadWarningTime}");
				}
				urlLoading = false;
			}
		}

		/// <summary>
		/// Null and empty strings count as equal to each other and unequal to anything else. A
		/// string that is not an absolute URI makes the result false.
		/// </summary>
		static bool URLsAreEquivalent(string urlA, string urlB) {

			var aIsNullOrEmpty = string.IsNullOrEmpty(urlA);
			var bIsNullOrEmpty = string.IsNullOrEmpty(urlB);

			if (aIsNullOrEmpty || bIsNullOrEmpty) {
				return aIsNullOrEmpty == bIsNullOrEmpty;
			}

			Uri hostA, hostB;

			try {
				hostA = new Uri(urlA);
			} catch (UriFormatException) {
				return false;
			}
			try {
				hostB = new Uri(urlB);
			} catch (UriFormatException) {
				return false;
			}

			return hostA == hostB && hostA.Fragment == hostB.Fragment;
		}
	}
}
