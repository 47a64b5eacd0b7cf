/*
 * Extends IBrowser with calls that set a resolution and forward pointer, drag and scroll input as
 * 2D positions, plus a URL-change event and properties for the current and loaded URLs.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Wild.Utils;
using UnityEngine.SceneManagement;
using ZenFulcrum.EmbeddedBrowser;

namespace Wild {
    internal interface I3DBrowser : IBrowser {
		void SetResolution(int width, int height);
		void PointerDown(Vector2 pos);
		void PointerMove(Vector2 pos);
		void PointerUp(Vector2 pos);

		void BeginDrag(Vector2 pos);
		void Drag(Vector2 pos);

		void Scroll(Vector2 delta, Vector2 pos);
        
        event Action<string> OnUrlChanged;
		string Url { get; }
		string LoadedUrl { get; }
    }
}
