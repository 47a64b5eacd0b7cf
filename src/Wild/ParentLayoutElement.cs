/*
 * Reports a layout size equal to the span of its active, non-ignored direct children, and as an
 * ILayoutGroup rewrites their anchors during the calculation passes. Each pass lets a child's
 * self-controller size it, then computes the child's two edges in the parent rect. Children whose
 * anchors differ from kChildAnchors on that axis are converted to point anchors there without
 * moving on screen. Those anchors are then marked as driven through the tracker. Minimum and
 * preferred sizes both equal the measured span, and the set-layout methods do nothing because the
 * children are already placed while the size is measured.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    /// <summary>
    /// Layout Element MonoBehaviour that synthesizes its size and flexibility from the bounds enclosing it's direct children.
    /// Implement ILayoutIgnorer on children that shouldn't contribute to bounds.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [ExecuteAlways]
    public class ParentLayoutElement : MonoBehaviour, ILayoutElement, ILayoutGroup
    {
        /// <summary>
        /// Anchor point (0,1), the parent's top-left, that every counted child ends up anchored to
        /// on both axes.
        /// </summary>
        static Vector2 kChildAnchors = Vector2.up;

        /// <summary>
        /// x is written by the horizontal pass and y by the vertical pass; both feed the min and
        /// preferred properties.
        /// </summary>
        Vector2 size;

        DrivenRectTransformTracker m_tracker;
        public float minWidth => size.x;
        public float preferredWidth => size.x;
        /// <summary>
        /// -1 tells the layout system this element has no flexible size preference.
        /// </summary>
        public float flexibleWidth => -1.0f;
        public float minHeight => size.y;
        public float preferredHeight => size.y;
        public float flexibleHeight => -1.0f;
        public int layoutPriority => 0;

        public void OnDisable()
        {
            m_tracker.Clear();
            // Parent layouts are marked for rebuild on enable and disable so they recompute with
            // or without this element's size.
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }

        public void OnEnable()
        {
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }
        public void CalculateLayoutInputHorizontal()
        {
            // The tracker is cleared only here; the vertical pass only adds entries, so it depends
            // on this pass having run earlier in the same rebuild.
            m_tracker.Clear();
            var rect = transform as RectTransform;
            var containerRect = rect.rect;
         
            // If no child is counted, max stays below min and the width becomes 0.
            float min = float.MaxValue; 
            float max = float.MinValue;
            
            for(int i=0; i<transform.childCount; ++i) {
                if(transform.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) {
                    var ignorer = child.GetComponent<ILayoutIgnorer>();
                    if (ignorer == null || !ignorer.ignoreLayout) {
                        var selfController = (child.GetComponent<ILayoutSelfController>());
                        if (selfController != null) {
                            // Gives a content size fitter or similar a chance to resize the child
                            // before its size is read.
                            selfController.SetLayoutHorizontal();
                        }

                        float childMin, childMax;
                        Vector2 anchorMin = child.anchorMin;
                        Vector2 anchorMax = child.anchorMax;
                        // stretch anchors are tricky because we need to modify offset and size
                        if (anchorMin.x != kChildAnchors.x || anchorMax.x != kChildAnchors.x)
                        {
                            // Example: container rect from x -50, width 100, child anchors 0..1,
                            // pivot 0.5, anchoredPosition 0, sizeDelta -20 gives parentSize 100,
                            // parentMin -50, widthChange 50, pos 0, childSize 80, edges -40 and
                            // 40.
                            float parentSize = (anchorMax.x - anchorMin.x) * containerRect.size.x;
                            float parentMin = containerRect.position.x + containerRect.size.x * anchorMin.x;
                            float widthChange = parentSize * child.pivot.x;

                            // pos is the child's pivot position in the parent's rect coordinates.
                            float pos = child.anchoredPosition.x + parentMin + widthChange;
                            float childSize = parentSize + child.sizeDelta.x;

                            childMin = pos - (childSize) * child.pivot.x;
                            childMax = pos + childSize * (1.0f - child.pivot.x);
                            
                            // Re-expresses pos relative to the new anchor at the container's left
                            // edge; in the example it becomes 0 - (-50) = 50, anchors 0 and
                            // sizeDelta 80, so the child stays at -40..40.
                            child.anchoredPosition = new Vector2(pos 
                                - (containerRect.position.x + containerRect.size.x * kChildAnchors.x),
                                child.anchoredPosition.y);
                            child.anchorMin = new Vector2(kChildAnchors.x, anchorMin.y);
                            child.anchorMax = new Vector2(kChildAnchors.x, anchorMax.y);
                            child.sizeDelta = new Vector2(childSize, child.sizeDelta.y);
                        }
                        else {
                            // A child already point-anchored at kChildAnchors.x keeps its values,
                            // and its width is simply sizeDelta.x.
                            float parentMin = containerRect.position.x + containerRect.size.x * anchorMin.x;
                            float pos = child.anchoredPosition.x + parentMin;
                            float childSize = child.sizeDelta.x;

                            childMin = pos - (childSize) * child.pivot.x;
                            childMax = pos + childSize * (1.0f - child.pivot.x);
                        }
                        // Only the X anchors are driven, so position and size stay editable in the
                        // inspector.
                        m_tracker.Add(this, child,
                            DrivenTransformProperties.AnchorMinX |
                            DrivenTransformProperties.AnchorMaxX);
                    
                        min = Mathf.Min(min, childMin);
                        max = Mathf.Max(max, childMax);
                    }
                }
            }

            // Width is the span of all counted edges; children at -40..40 and 30..90 give 130.
            size.x = max > min ? max - min : 0;
        }

        /// <summary>
        /// Mirrors the horizontal pass on y but does not clear the tracker.
        /// </summary>
        public void CalculateLayoutInputVertical()
        {
            var rect = transform as RectTransform;
            var containerRect = rect.rect;
            
            float min = float.MaxValue;
            float max = float.MinValue;
            for(int i=0; i<transform.childCount; ++i) {
                if(transform.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) {
                    var ignorer = child.GetComponent<ILayoutIgnorer>();
                    if (ignorer == null || !ignorer.ignoreLayout) {
                        var selfController = (child.GetComponent<ILayoutSelfController>());
                        if (selfController != null) {
                            selfController.SetLayoutVertical();
                        }
                        
                        float childMin, childMax;
                        Vector2 anchorMin = child.anchorMin;
                        Vector2 anchorMax = child.anchorMax;
                        // stretch anchors are tricky because we need to modify offset and size
                        if (anchorMin.y != kChildAnchors.y || anchorMax.y != kChildAnchors.y)
                        {
                            // Same conversion on y; since kChildAnchors.y is 1, the new
                            // anchoredPosition below is measured from the container's top edge,
                            // position.y + size.y.
                            float parentSize = (anchorMax.y - anchorMin.y) * containerRect.size.y;
                            float parentMin = containerRect.position.y + containerRect.size.y * anchorMin.y;
                            float yChange = parentSize * child.pivot.y;

                            float pos = child.anchoredPosition.y + parentMin + yChange;
                            float childSize = parentSize + child.sizeDelta.y;

                            childMin = pos - childSize * child.pivot.y;
                            childMax = pos + childSize * (1.0f - child.pivot.y);
                            
                            child.anchoredPosition = new Vector2(child.anchoredPosition.x, 
                                pos - (containerRect.position.y + containerRect.size.y * kChildAnchors.y));
                            child.anchorMin = new Vector2(anchorMin.x, kChildAnchors.y);
                            child.anchorMax = new Vector2(anchorMax.x, kChildAnchors.y);
                            child.sizeDelta = new Vector2(child.sizeDelta.x, childSize);
                        }
                        else {
                            float parentMin = containerRect.position.y + containerRect.size.y * anchorMin.y;
                            float pos = child.anchoredPosition.y + parentMin;
                            float childSize = child.sizeDelta.y;

                            childMin = pos - childSize * child.pivot.y;
                            childMax = pos + childSize * (1.0f - child.pivot.y);
                        }
                        m_tracker.Add(this, child,
                            DrivenTransformProperties.AnchorMinY |
                            DrivenTransformProperties.AnchorMaxY);
                    
                        min = Mathf.Min(min, childMin);
                        max = Mathf.Max(max, childMax);
                    }
                }
            }
            
            // Height is the vertical span of counted children, or 0 when none is counted.
            size.y = max > min ? max - min : 0;
        }

        /// <summary>
        /// Children are already repositioned in the calculate passes, so both set phases are empty.
        /// </summary>
        public void SetLayoutHorizontal()
        {
        }

        public void SetLayoutVertical()
        {
        }
    }
}
