// Stand-in for UnityEngine.UI's graphics (Graphic, MaskableGraphic, Image, RawImage, Text),
// GraphicRegistry and GraphicRaycaster: nothing is drawn; colour, sprite/texture and fill are stored and read
// back, the graphics of a canvas are found from the hierarchy in drawing order, and raycasts hit enabled graphics;
// a canvas's GraphicRaycaster gives the event system the graphics under the pointer, front first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>();

        // the order the graphic is drawn in within its canvas (-1 when it is not drawn)
        public int depth
        {
            get
            {
                var c = canvas;
                if (!IsActive() || c == null) return -1;
                return GraphicRegistry.GetGraphicsForCanvas(c).IndexOf(this);
            }
        }

        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;

        // a graphic's size feeds the layout around it, as in Unity
        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnDisable() { LayoutRebuilder.MarkLayoutForRebuild(rectTransform); base.OnDisable(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    [RequireComponent(typeof(CanvasRenderer))]
    public class Image : MaskableGraphic
    {
        float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public class Text : MaskableGraphic
    {
        string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public static class GraphicRegistry
    {
        // the active graphics under a canvas (not under a nested canvas), in drawing order
        public static IList<Graphic> GetGraphicsForCanvas(Canvas canvas)
        {
            var result = new List<Graphic>();
            if (canvas == null) return result;
            foreach (var g in canvas.GetComponentsInChildren<Graphic>())
                if (g.IsActive() && g.canvas == canvas) result.Add(g);
            return result;
        }
    }

    // a canvas's raycaster: its raycast-target graphics whose rect holds the pointer (on the screen for an overlay
    // canvas, else where the event camera's ray meets the graphic), the one drawn last first
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera { get { var c = GetComponent<Canvas>(); return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; } }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            var cam = eventCamera;
            var graphics = GraphicRegistry.GetGraphicsForCanvas(canvas); // in drawing order: a graphic's depth is its place here
            for (var depth = graphics.Count - 1; depth >= 0; depth--)
            {
                var g = graphics[depth];
                if (g.raycastTarget && !g.canvasRenderer.cull && Contains(g.rectTransform, eventData.position, cam) && g.Raycast(eventData.position, cam))
                    resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = depth, sortingLayer = canvas.sortingLayerID, sortingOrder = canvas.sortingOrder, screenPosition = eventData.position, index = resultAppendList.Count });
            }
        }

        static bool Contains(RectTransform rt, Vector2 screen, Camera cam)
        {
            var world = new Vector3(screen.x, screen.y, rt.position.z);
            if (cam != null)
            {
                var ray = cam.ScreenPointToRay(screen);
                if (!new Plane(rt.rotation * Vector3.back, rt.position).Raycast(ray, out var distance)) return false;
                world = ray.GetPoint(distance);
            }
            var local = rt.InverseTransformPoint(world);
            return rt.rect.Contains(new Vector2(local.x, local.y));
        }
    }
}
