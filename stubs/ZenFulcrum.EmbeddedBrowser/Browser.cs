// Stand-in for ZenFulcrum Embedded Browser (the Chromium-in-Unity asset): the Browser component and the
// types around it. There is no Chromium: the browser keeps its URL, size, zoom and the C# functions
// registered for the page, fetches the page to learn whether it loads (onLoad / onFetchError, raised on
// the main thread), and draws nothing. What the page's script would do is done by the host or a test:
// PageCall calls a registered function as the page's JavaScript would, and PageDefine supplies a page
// function that CallFunction reaches (a call to a function the page lacks is rejected, as in JS).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    [Flags]
    public enum MouseButton { Left = 0x1, Middle = 0x2, Right = 0x4 }

    public class BrowserCursor { }

    public class BrowserInputSettings
    {
        public int scrollSpeed = 120;
    }

    // where the browser gets its input from (a 2D rect, a 3D plane, …)
    public interface IBrowserUI
    {
        void InputUpdate();
        bool MouseHasFocus { get; }
        Vector2 MousePosition { get; }
        MouseButton MouseButtons { get; }
        Vector2 MouseScroll { get; }
        bool KeyboardHasFocus { get; }
        List<Event> KeyEvents { get; }
        BrowserCursor BrowserCursor { get; }
        BrowserInputSettings InputSettings { get; }
    }

    public interface INewWindowHandler
    {
        Browser CreateBrowser(Browser parent);
    }

    public static class BrowserNative
    {
        public static string ProfilePath;
    }

    public static class UserAgent
    {
        static string agent = "Mozilla/5.0 (X11; Linux x86_64) Chrome/66.0.3359.139 ZFBrowser";
        public static void SetUserAgent(string userAgent) => agent = userAgent;
        public static string GetUserAgent() => agent;
    }

    public class Browser : MonoBehaviour
    {
        public delegate void JSCallback(JSONNode args);
        public enum NewWindowAction { Ignore = 1, Redirect, NewBrowser, NewWindow }

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        [SerializeField] string _url = "";
        [SerializeField] int _width = 512, _height = 512;
        readonly Dictionary<string, JSCallback> registered = new Dictionary<string, JSCallback>();
        readonly Dictionary<string, Func<JSONNode, JSONNode>> pageFunctions = new Dictionary<string, Func<JSONNode, JSONNode>>();
        readonly ConcurrentQueue<Action> fromLoader = new ConcurrentQueue<Action>();
        int navigation;
        string pendingUrl;

        public event Action onNavStateChange;
        public event Action<JSONNode> onLoad;
        public event Action<JSONNode> onFetchError;
        public event Action<JSONNode> onCertError;
        public event Action onSadTab;

        public IBrowserUI UIHandler { get; set; }
        public float Zoom { get; set; }
        public NewWindowAction newWindowAction { get; private set; } = NewWindowAction.Redirect;
        public INewWindowHandler NewWindowHandler { get; private set; }

        public string Url { get => _url; set => LoadURL(value, true); }
        public Vector2 Size => new Vector2(_width, _height);

        void Start()
        {
            if (!string.IsNullOrEmpty(_url) && pendingUrl == null && navigation == 0) LoadURL(_url, true);
        }

        void Update()
        {
            UIHandler?.InputUpdate();
            if (pendingUrl != null) Navigate();
            while (fromLoader.TryDequeue(out var a)) a();
        }

        public void LoadURL(string url, bool force)
        {
            if (!force && url == _url) return;
            _url = url ?? "";
            pendingUrl = _url;
        }

        public void Resize(int width, int height)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
        }

        public void SetNewWindowHandler(NewWindowAction action, INewWindowHandler handler)
        {
            newWindowAction = action;
            NewWindowHandler = handler;
        }

        public void RegisterFunction(string name, JSCallback callback) => registered[name] = callback;

        // a call from C# into the page's JavaScript
        public IPromise<JSONNode> CallFunction(string name, params JSONNode[] arguments)
        {
            var promise = new Promise<JSONNode>();
            if (pageFunctions.TryGetValue(name, out var fn))
            {
                try { promise.Resolve(fn(JSONNode.Array(arguments))); }
                catch (Exception e) { promise.Reject(e); }
            }
            else promise.Reject(new Exception("TypeError: " + name + " is not a function"));
            return promise;
        }

        // the page's script calls a function the C# side registered (arguments arrive as one array)
        public void PageCall(string name, params JSONNode[] arguments)
        {
            if (!registered.TryGetValue(name, out var cb)) throw new InvalidOperationException("TypeError: " + name + " is not a function");
            cb(JSONNode.Array(arguments));
        }

        // the page defines a function C# can call
        public void PageDefine(string name, Func<JSONNode, JSONNode> function) => pageFunctions[name] = function;

        // a navigation: the address changes, then the page is fetched and reported loaded or failed
        void Navigate()
        {
            var url = pendingUrl;
            pendingUrl = null;
            var nav = ++navigation;
            onNavStateChange?.Invoke();
            Fetch(url).ContinueWith(t => fromLoader.Enqueue(() =>
            {
                if (nav != navigation) return;
                var (status, error) = t.Result;
                if (error == null) onLoad?.Invoke(Info(url, "status", status.ToString()));
                else onFetchError?.Invoke(Info(url, "error", error));
                onNavStateChange?.Invoke();
            }));
        }

        static JSONNode Info(string url, string key, string value)
            => JSONNode.Parse(System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { ["url"] = url, [key] = value }));

        static async Task<(int status, string error)> Fetch(string url)
        {
            if (string.IsNullOrEmpty(url) || url == "about:blank" || url.StartsWith("data:")) return (200, null);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return (0, "ERR_INVALID_URL");
            if (uri.IsFile) return File.Exists(uri.LocalPath) ? (200, null) : (0, "ERR_FILE_NOT_FOUND");
            if (uri.Scheme != "http" && uri.Scheme != "https") return (0, "ERR_UNKNOWN_URL_SCHEME");
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                req.Headers.TryAddWithoutValidation("User-Agent", UserAgent.GetUserAgent());
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                return ((int)resp.StatusCode, null);
            }
            catch (Exception e) { return (0, "ERR_CONNECTION_FAILED: " + e.Message); }
        }
    }
}
