/*
 * Hosts a ZenFulcrum browser inside a UI canvas. ZFLibraryBrowser handles page loading, zoom,
 * visibility and a JSON command channel; DummyWindowHandler stops pages from getting popup
 * browsers; ZFLibraryBrowserHandler keeps the browser's pixel size matched to its RectTransform.
 * Create sets the profile path and user agent before instantiating the prefab, so both are in
 * place before the new browser exists.
 */
using System;
using ZenFulcrum.EmbeddedBrowser;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;

namespace Wild.ZFBrowser
{
    //don't allow pop-up windows, that don't fit our business model.
    class DummyWindowHandler : ZenFulcrum.EmbeddedBrowser.INewWindowHandler
    {
        /// <summary>
        /// Hands back no browser for any popup request.
        /// </summary>
        Browser ZenFulcrum.EmbeddedBrowser.INewWindowHandler.CreateBrowser(Browser parent)
        {
            return null;
        }
    }

    class ZFLibraryBrowser : IWebLibraryBrowser, IBrowser, IDisposable
    {
        private readonly Browser browser;
        private readonly RawImage image;

        private static string WebToUnityJSFunc = "UnityChannel.sendCommand";
        private static string UnityToWebJSFunc = "UnityChannel.receiveCommand";

        const string UserAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_13_3) Chrome/66.0.3359.139 Wildspace/1.0 VRUnityDesktop/1.0";

        /// <summary>
        /// Kept here so it can be applied again after every page load.
        /// </summary>
        private float zoom;

        public event Action OnPageLoadFinished;
        public event Action OnError;
        public event Action<string> OnReceiveCommands;

        private ZFLibraryBrowser(Browser browser)
        {
            this.browser = browser;
            // Popup requests go to DummyWindowHandler, which never provides a browser.
            browser.SetNewWindowHandler(Browser.NewWindowAction.NewBrowser, new DummyWindowHandler());
            // Certificate and fetch errors share one handler, which logs them and raises OnError.
            browser.onCertError += Browser_OnError;
            browser.onFetchError += Browser_OnError;
            browser.onLoad += Browser_OnLoad;
            Hookup();

            // The RawImage that shows the page. Visible toggles it, so the prefab needs one under
            // the browser.
            image = browser.GetComponentInChildren<RawImage>();
        }

        private void Hookup()
        {
            browser.RegisterFunction(WebToUnityJSFunc, Browser_ReceiveCommand);
        }

        public bool Visible
        {
            get
            {
                return image.enabled;
            }
            set
            {
                image.enabled = value;
            }
        }
        public float Zoom
        {
            get
            {
                return zoom;
            }
            set
            {
                zoom = value;
                browser.Zoom = value;
            }
        }

        public void Blur()
        {
            // Clears the EventSystem selection, which takes UI focus from the browser or from
            // whatever else was selected.
            EventSystem.current.SetSelectedGameObject(null);
        }

        public void Focus()
        {
            EventSystem.current.SetSelectedGameObject(browser.gameObject);
        }

        public void LoadUrl(string url)
        {
            browser.LoadURL(url, true);
        }

        public void SendCommands(string json)
        {
            try
            {
                var node = JSONNode.Parse(json);
                browser.CallFunction(UnityToWebJSFunc, node).Done();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Unable to parse function: " + e.Message);
            }
        }

        public void Dispose()
        {
        }

        public void EnableDevTools(bool enable)
        {
            throw new NotImplementedException("Dev Tools Not Supported");
        }

        // Browser call back handling

        private void Browser_OnError(JSONNode data)
        {
            Debug.LogError("Browser Error : " + data.AsJSON, browser);
            OnError?.Invoke();
        }

        private void Browser_OnLoad(JSONNode data)
        {
            // The stored zoom is applied again after each load, so every page shows at the chosen
            // zoom.
            browser.Zoom = zoom;
            OnPageLoadFinished?.Invoke();
        }

        private void Browser_ReceiveCommand(JSONNode data)
        {
            OnReceiveCommands?.Invoke(data.AsJSON);
        }

        private static string GetCachePath()
        {
            var port = PortSdk.Instance.port;
            // A null or empty setting falls back to Unity's temporary cache folder.
            if (!string.IsNullOrEmpty(port.settings.webCachePath))
            {
                return port.settings.webCachePath;
            }
            else
            {
                return Application.temporaryCachePath;
            }
        }

        public static ZFLibraryBrowser Create(RectTransform parent)
        {
            // Both settings are made before the prefab is instantiated, so the browser is created
            // after they are in place.
            BrowserNative.ProfilePath = GetCachePath();
            ZenFulcrum.EmbeddedBrowser.UserAgent.SetUserAgent(ZFLibraryBrowser.UserAgent);

            var go = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("ZFLibraryBrowser"));
            go.transform.SetParent(parent, false);

            return new ZFLibraryBrowser(go.GetComponentInChildren<Browser>());
        }

    }

    public class ZFLibraryBrowserHandler : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField]
        private Browser browser;

        /// <summary>
        /// Set on quit so that size changes during shutdown are ignored.
        /// </summary>
        private bool quitting;

        private int width, height;

        protected override void Awake()
        {
            // Takes the starting size from the browser, so the first layout pass resizes only if
            // the rect differs.
            var sz = browser.Size;
            width = Mathf.RoundToInt(sz.x);
            height = Mathf.RoundToInt(sz.y);
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (quitting)
                return;

            var b = ((RectTransform)transform).rect;
            var w = Mathf.RoundToInt(b.width);
            var h = Mathf.RoundToInt(b.height);

            // Rounds the rect to whole pixels and resizes only when the size changes. For example,
            // 799.6x450.2 rounds to 800x450, which matches a stored 800x450, so no resize happens.
            if (w != width || h != height)
            {
                width = w;
                height = h;
                // resize the soft buffer
                browser.Resize(w, h);
            }
        }

        void OnApplicationQuit()
        {
            quitting = true;
        }
    }
}
