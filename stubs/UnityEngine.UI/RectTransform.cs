// Stand-in for UnityEngine.RectTransform (Unity's UI module): anchors, pivot, anchored position and size
// delta as Unity defines them; rect is computed from the parent's rect (or, on a screen-space root
// canvas, from the screen). Changing a rect's size keeps its children's anchored positions, as Unity does,
// and sends OnRectTransformDimensionsChange to the components whose rect size changed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 sizeDeltaValue = new Vector2(100f, 100f), pivotValue = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => anchorMinValue; set => Change(() => anchorMinValue = value); }
        public Vector2 anchorMax { get => anchorMaxValue; set => Change(() => anchorMaxValue = value); }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => Change(() => sizeDeltaValue = value); }
        public Vector2 pivot { get => pivotValue; set => Change(() => pivotValue = value); }

        // the pivot's place relative to the anchor reference point (the anchors interpolated by the pivot)
        public Vector2 anchoredPosition
        {
            get { var p = localPosition; return new Vector2(p.x, p.y) - AnchorReference(); }
            set { var r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        public Rect rect
        {
            get
            {
                var size = Size();
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 ParentSize() => ParentRect().size;

        Vector2 Size()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.ScreenSpaceRoot) return canvas.pixelRect.size / (canvas.scaleFactor == 0 ? 1 : canvas.scaleFactor);
            return Vector2.Scale(ParentSize(), anchorMaxValue - anchorMinValue) + sizeDeltaValue;
        }

        Vector2 AnchorReference()
        {
            var pr = ParentRect();
            var a = anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue);
            return pr.position + Vector2.Scale(pr.size, a);
        }

        // applies a change to this rect, keeping this rect's and every descendant's anchored position
        internal void Change(Action change)
        {
            var tree = Descendants(this).ToList();
            var before = tree.Select(t => (t, ap: t.anchoredPosition, size: t.rect.size)).ToList();
            change();
            foreach (var (t, ap, _) in before) t.anchoredPosition = ap;
            foreach (var (t, _, size) in before)
                if (t.rect.size != size && t.gameObject != null && t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components.ToArray())
                        if (c && c != t && Scene.IsAwake(c) && (!(c is Behaviour b) || b.enabled)) Scene.Invoke(c, "OnRectTransformDimensionsChange", null);
        }

        static IEnumerable<RectTransform> Descendants(RectTransform t)
        {
            yield return t;
            foreach (var child in t.Children)
                if (child is RectTransform rt)
                    foreach (var d in Descendants(rt)) yield return d;
        }
    }

    [Flags]
    public enum DrivenTransformProperties { AnchorMinX = 256, AnchorMinY = 512, AnchorMaxX = 1024, AnchorMaxY = 2048 }

    // Unity's editor keeps driven RectTransform properties out of the inspector; at run time it does nothing.
    public struct DrivenRectTransformTracker
    {
        public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties) { }
        public void Clear() { }
    }
}
