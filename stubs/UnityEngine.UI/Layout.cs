// Stand-in for UnityEngine.UI's layout system (ILayout* interfaces, LayoutGroup and the horizontal/vertical
// groups, AspectRatioFitter, CanvasScaler in its default mode, LayoutRebuilder). A rebuild calls the layout interfaces in
// Unity's order (inputs children first, then layouts parents first, horizontal before vertical). The
// groups stack their children at their current sizes from the top left corner (Unity's defaults with
// childControlSize/childForceExpand off; no padding or spacing, which the callers don't set).
// Marked layouts are rebuilt when the frame's canvases are about to render.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        Vector2 m_Preferred;
        RectTransform rectTransform => transform as RectTransform;

        // the active children that take part in the layout
        internal List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                    if (t is RectTransform rt && rt.gameObject.activeInHierarchy && !rt.GetComponents<ILayoutIgnorer>().Any(i => i.ignoreLayout)) list.Add(rt);
                return list;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() => m_Preferred.x = Total(0);
        public virtual void CalculateLayoutInputVertical() => m_Preferred.y = Total(1);
        public virtual float minWidth => m_Preferred.x;
        public virtual float preferredWidth => m_Preferred.x;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => m_Preferred.y;
        public virtual float preferredHeight => m_Preferred.y;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        internal virtual float Total(int axis)
        {
            var sizes = rectChildren.Select(c => c.rect.size[axis]).ToList();
            return sizes.Count == 0 ? 0 : sizes.Max();
        }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); if (IsActive()) SetDirty(); }
        void SetDirty() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        internal abstract int mainAxis { get; }

        internal override float Total(int axis)
        {
            if (axis != mainAxis) return base.Total(axis);
            var sizes = rectChildren.Select(c => c.rect.size[axis]).ToList();
            return sizes.Sum();
        }

        // places the children one after another along the main axis (left to right, top to bottom)
        void Place(int axis)
        {
            var pos = 0f;
            foreach (var child in rectChildren)
            {
                var size = child.rect.size[axis];
                var offset = axis == mainAxis ? pos : 0f;
                var edge = axis == 0 ? 0f : 1f;
                Vector2 min = child.anchorMin, max = child.anchorMax, delta = child.sizeDelta;
                min[axis] = edge; max[axis] = edge; delta[axis] = size;
                child.anchorMin = min; child.anchorMax = max; child.sizeDelta = delta;
                var ap = child.anchoredPosition;
                ap[axis] = axis == 0 ? offset + size * child.pivot.x : -offset - size * (1 - child.pivot.y);
                child.anchoredPosition = ap;
                if (axis == mainAxis) pos += size;
            }
        }

        public override void SetLayoutHorizontal() => Place(0);
        public override void SetLayoutVertical() => Place(1);
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int mainAxis => 0; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int mainAxis => 1; }

    // In Unity the fitter's aspect mode comes from scene data; nothing here sets one, so the ratio is only kept.
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public float aspectRatio { get; set; } = 1f;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    // Unity's default mode (constant pixel size, scale factor 1) drives the root canvas's scale each frame.
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        const float scaleFactor = 1f;
        Canvas m_Canvas;

        protected override void OnEnable() { base.OnEnable(); m_Canvas = GetComponent<Canvas>(); Handle(); }
        protected override void OnDisable() { if (m_Canvas != null) m_Canvas.scaleFactor = 1f; base.OnDisable(); }
        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            if (m_Canvas == null || !m_Canvas.isRootCanvas || m_Canvas.renderMode == RenderMode.WorldSpace) return;
            if (m_Canvas.scaleFactor != scaleFactor) m_Canvas.scaleFactor = scaleFactor;
        }
    }

    public static class LayoutRebuilder
    {
        static readonly List<RectTransform> pending = new List<RectTransform>();
        static LayoutRebuilder() { Canvas.willRenderCanvases += RebuildPending; }

        static bool IsGroup(Transform t) => t != null && t.GetComponents<ILayoutGroup>().Any(g => !(g is Behaviour b) || b.isActiveAndEnabled);

        // marks the outermost layout group above the rect (or the rect itself) for rebuilding
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || rect.gameObject == null) return;
            var root = rect;
            for (var p = rect.parent as RectTransform; p != null && IsGroup(p); p = p.parent as RectTransform) root = p;
            if (!IsGroup(root) && !root.GetComponents<ILayoutController>().Any() && !root.GetComponents<ILayoutElement>().Any()) return;
            if (!pending.Contains(root)) pending.Add(root);
        }

        static void RebuildPending()
        {
            var list = pending.ToArray();
            pending.Clear();
            foreach (var rt in list) if (rt != null && rt.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(rt);
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Inputs(layoutRoot, e => e.CalculateLayoutInputHorizontal());
            Controls(layoutRoot, c => c.SetLayoutHorizontal());
            Inputs(layoutRoot, e => e.CalculateLayoutInputVertical());
            Controls(layoutRoot, c => c.SetLayoutVertical());
        }

        static IEnumerable<T> Live<T>(Transform t) => t.GetComponents<T>().Where(c => !(c is Behaviour b) || b.isActiveAndEnabled);

        // children first: a group's input needs its children's sizes (a rect without layout elements ends the walk)
        static void Inputs(Transform t, Action<ILayoutElement> action)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var elements = Live<ILayoutElement>(t).ToList();
            if (elements.Count == 0) return;
            foreach (Transform child in t) if (child is RectTransform) Inputs(child, action);
            foreach (var e in elements) action(e);
        }

        // parents first: self controllers before groups, then the children
        static void Controls(Transform t, Action<ILayoutController> action)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var controllers = Live<ILayoutController>(t).ToList();
            if (controllers.Count == 0) return;
            foreach (var c in controllers.Where(c => c is ILayoutSelfController)) action(c);
            foreach (var c in controllers.Where(c => !(c is ILayoutSelfController))) action(c);
            foreach (Transform child in t) if (child is RectTransform) Controls(child, action);
        }
    }
}
