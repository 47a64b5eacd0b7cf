// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and RenderMode (Unity's UI module): nothing
// is drawn; a canvas knows its render mode, camera, sorting and scale, and its pixel rect (the screen, or
// its camera's pixel rect); an overlay root canvas is placed on the screen as Unity places it.
// Canvas.willRenderCanvases is raised once a frame, where the layout is rebuilt.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static readonly List<Canvas> enabledCanvases = new List<Canvas>();
        internal static event System.Action willRenderCanvases;
        // called by the frame loop after LateUpdate, before the cameras render
        internal static void SendWillRenderCanvases()
        {
            foreach (var c in enabledCanvases.ToArray()) if (c) c.Drive();
            willRenderCanvases?.Invoke();
        }

        RenderMode renderModeValue = RenderMode.ScreenSpaceOverlay;
        float scaleFactorValue = 1f;
        public RenderMode renderMode { get => renderModeValue; set { Resize(() => renderModeValue = value); Drive(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public float scaleFactor
        {
            get => scaleFactorValue;
            set { Resize(() => scaleFactorValue = value); Drive(); }
        }

        internal Canvas rootCanvas { get { var c = this; for (var p = c.transform.parent; p != null; p = p.parent) { var pc = p.GetComponent<Canvas>(); if (pc) c = pc; } return c; } }
        internal bool isRootCanvas => rootCanvas == this;
        internal bool ScreenSpaceRoot => isRootCanvas && renderModeValue != RenderMode.WorldSpace;

        public Rect pixelRect => renderModeValue != RenderMode.ScreenSpaceOverlay && worldCamera ? worldCamera.pixelRect : new Rect(0, 0, Screen.width, Screen.height);

        // mode and scale change a root canvas's rect; its children keep their anchored places
        void Resize(System.Action change) { if (transform is RectTransform rt) rt.Change(change); else change(); }

        void OnEnable() { enabledCanvases.Add(this); Drive(); }
        void OnDisable() => enabledCanvases.Remove(this);

        // an overlay root canvas sits on the screen, as Unity places it: centred, one unit per pixel times the scale
        void Drive()
        {
            if (transform == null || renderModeValue != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return;
            var r = pixelRect;
            var pos = new Vector3(r.center.x, r.center.y, 0);
            var scale = Vector3.one * scaleFactorValue;
            if (transform.localPosition != pos) transform.localPosition = pos;
            if (transform.localScale != scale) transform.localScale = scale;
            if (transform.localRotation != Quaternion.identity) transform.localRotation = Quaternion.identity;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;

        // whether every enabled group from `t` up allows it (as Unity combines nested groups)
        internal static bool Allows(Transform t, System.Func<CanvasGroup, bool> property)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponents<CanvasGroup>().Any(g => g.isActiveAndEnabled && !property(g))) return false;
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }
}
