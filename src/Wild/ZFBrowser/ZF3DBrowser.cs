/*
 * Wraps a ZenFulcrum browser placed on a 3D mesh and serves as its input source. Pointer, scroll
 * and focus calls are stored in fields, and the browser reads them back through the IBrowserUI
 * properties. Create instantiates the prefab; the constructor hooks navigation and error events
 * and registers the JavaScript channel. Commands go both ways as JSON through two page functions,
 * and URL changes the app did not request are reported through OnUrlChanged.
 */
using System;
using System.Collections.Generic;
using ZenFulcrum.EmbeddedBrowser;
using UnityEngine;

namespace Wild.ZFBrowser
{
    public class ZF3DBrowser : I3DBrowser, IBrowser, IDisposable, IBrowserUI, IBrowserCommander
    {
        private static string WebToUnityJSFunc = "UnityChannel.sendCommand";

        private static string UnityToWebJSFunc = "UnityChannel.receiveCommand";

        public event Action<string> OnReceiveCommands;

        /// <summary>
        /// Loaded once and shared by all instances.
        /// </summary>
        private static GameObject browserPrefab;
        private Browser browser;
        /// <summary>
        /// Last URL that was requested or reported. Url returns it, and it stops the same URL from
        /// being announced twice.
        /// </summary>
        private string cachedUrl = string.Empty;
        /// <summary>
        /// Last URL seen in a navigation-state change; it is compared against the current URL to
        /// catch redirects.
        /// </summary>
        private string navUrl = string.Empty;
        private Material material;
        private bool dragging = false;
        /// <summary>
        /// Set on pointer up so that MousePosition reports the press point one more time after
        /// release.
        /// </summary>
        private bool upFrame = false;
        private Vector2 movePos;
        private Vector2 downPos;
        private Vector2 accumulatedScroll;
        private readonly List<Event> keyEvents = new List<Event>();
        private readonly BrowserCursor browserCursor = new BrowserCursor();
        private readonly BrowserInputSettings inputSettings = new BrowserInputSettings { scrollSpeed = 1 };

        private ZF3DBrowser(Browser browser)
        {
            this.browser = browser;
            // Starting from the current URL means only a change to a different page counts as
            // navigation.
            navUrl = browser.Url;

            browser.UIHandler = this;
            browser.onNavStateChange += Browser_OnNavStateChange;
            browser.onFetchError += Browser_OnFetchError;
            browser.onSadTab += Browser_OnSadTab;

            var mr = browser.GetComponent<MeshRenderer>();
            // Reading material gives this renderer its own instance, which Dispose destroys.
            if (mr)
                material = mr.material;

            Hookup();
        }

        void Browser_OnNavStateChange()
        {
            var currentUrl = browser.Url;

            // This is a hack to catch redirects.
            if (currentUrl != navUrl)
            {
                navUrl = currentUrl;
                Debug.Log("ZF3DBrowser URL changed: " + currentUrl, browser);
                // A URL passed to LoadUrl is already in cachedUrl, so reaching it raises no event.
                // Only changes the app did not ask for, such as redirects, reach listeners.
                if (currentUrl != cachedUrl)
                {
                    cachedUrl = currentUrl;
                    OnUrlChanged?.Invoke(currentUrl);
                }
            }
        }

        void Browser_OnFetchError(JSONNode node)
        {
            Debug.LogError("ZF3DBrowser Fetch Error: \n" + node.AsJSON, browser);
        }

        void Browser_OnSadTab()
        {
            Debug.LogError("ZF3DBrowser Sad Tab!", browser);
        }

        private Vector2 NormalizePos(Vector2 pixelCoords)
        {
            // Divides by the browser's pixel size to get coordinates from 0 to 1, then flips y.
            // For example, (256, 64) on a 512x256 browser becomes (0.5, 0.75).
            var xy = pixelCoords / browser.Size;
            return new Vector2(xy.x, 1f - xy.y);
        }

        public string Url
        {
            get
            {
                return cachedUrl;
            }
        }

        public string LoadedUrl
        {
            get
            {
                return browser.Url;
            }
        }

        public event Action<string> OnUrlChanged;

        public void BeginDrag(Vector2 pos)
        {
            // Only sets the flag, which makes MousePosition follow movePos instead of the press
            // point.
            dragging = true;
        }

        public void Drag(Vector2 pos)
        {
            //drag is similar to mousedown (or if the button is up, mousemove)
        }

        public void Blur()
        {
            MouseHasFocus = false;
        }

        public void Focus()
        {
            MouseHasFocus = true;
        }

        public void Dispose()
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
                material = null;
            }
        }

        public void Scroll(Vector2 delta, Vector2 pos)
        {
            // Deltas build up over calls until MouseScroll reads and clears them.
            accumulatedScroll += delta;
        }

        public void LoadUrl(string url)
        {
            // Set before loading so the navigation event for this URL does not raise OnUrlChanged.
            cachedUrl = url;
            browser.LoadURL(url, true);
        }

        public void PointerDown(Vector2 pos)
        {
            // The press point is kept apart from later moves, so a click lands where it began.
            downPos = NormalizePos(pos);
            MouseButtons |= MouseButton.Left;
        }

        public void PointerMove(Vector2 pos)
        {
            movePos = NormalizePos(pos);
        }

        public void PointerUp(Vector2 pos)
        {
            dragging = false;
            upFrame = true;
            MouseButtons &= ~MouseButton.Left;
        }

        public void SetResolution(int width, int height)
        {
            browser.Resize(width, height);

            //Aspect fit for 3D plane
            browser.transform.localScale = new Vector3(((float)width / (float)height), 1f, 1f);

        }

        public void EnableDevTools(bool enable)
        {
            throw new NotImplementedException("Dev Tools Not Supported");
        }

        //IBrowserUI

        public bool MouseHasFocus
        {
            get;
            private set;
        }

        public Vector2 MousePosition
        {
            get
            {
                // While the left button is held, or on the read right after release, and no drag
                // is under way, the press point is returned. Each read that returns it clears
                // upFrame. In every other case the latest move position is used.
                if (MouseButtons.HasFlag(MouseButton.Left) || upFrame)
                {
                    if (!dragging)
                    {
                        upFrame = false;
                        return downPos;
                    }
                }

                return movePos;
            }
        }

        public MouseButton MouseButtons
        {
            get; private set;
        }

        public Vector2 MouseScroll
        {
            get
            {
                // Multiplies the summed deltas by 120 per notch and clears them, so each read
                // covers only the scrolling since the last one. A delta of (0, 1.5), for example,
                // gives (0, 180).
                const float clickAmount = 120f;

                //https://developer.mozilla.org/en-US/docs/Web/API/WheelEvent/deltaMode
                Vector2 rval = accumulatedScroll * clickAmount;
                accumulatedScroll = Vector2.zero;
                return rval;
            }
        }

        // keyboard focus not really supported right now
        public bool KeyboardHasFocus
        {
            get
            {
                return false;
            }
        }

        public List<Event> KeyEvents
        {
            get
            {
                return keyEvents;
            }
        }

        public BrowserCursor BrowserCursor
        {
            get
            {
                return browserCursor;
            }
        }
        public BrowserInputSettings InputSettings
        {
            get
            {
                return inputSettings;
            }
        }

        public void InputUpdate()
        {
        }

        private void Hookup()
        {
            // Exposes a function the page can call. Each payload it receives is passed on as JSON
            // text through OnReceiveCommands.
            browser.RegisterFunction(WebToUnityJSFunc, Browser_ReceiveCommand);
        }

        private void Browser_ReceiveCommand(JSONNode data)
        {
            OnReceiveCommands?.Invoke(data.AsJSON);
        }

        public void SendCommands(string json)
        {
            try
            {
                // Text that is not valid JSON is logged as a warning and not thrown to the caller.
                var node = JSONNode.Parse(json);
                browser.CallFunction(UnityToWebJSFunc, node).Done();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Unable to parse function: " + e.Message);
            }
        }

        public static ZF3DBrowser Create(UnityEngine.Transform parent)
        {
            // The prefab is loaded from Resources on first use. If it is missing, Create returns
            // null and tries the load again next time.
            if (!browserPrefab)
                browserPrefab = Resources.Load<GameObject>("ZF3DBrowser");

            if (!browserPrefab)
                return null;

            var go = UnityEngine.Object.Instantiate(browserPrefab);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = UnityEngine.Quaternion.AngleAxis(180f, Vector3.up);
            return new ZF3DBrowser(go.GetComponent<Browser>());
        }

    }
}
