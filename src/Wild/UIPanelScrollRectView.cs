/*
 * Holds ScrollRect settings as serialized fields and, on Bind, adds a ScrollRect at runtime,
 * copying content, viewport, axes, movement type, elasticity and inertia into it. Its value
 * changes are relayed as OnScroll carrying the content's local position rather than the normalized
 * value. Before Bind, the ContentLocalPos setters move the content directly; once a ScrollRect
 * exists they do nothing, so the ScrollRect drives the content.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Wild
{
    // simple wrapper for a scroll rect
    // being a class wrapper allows us to use UnityEvent<>
    // but ideally we serialize UIPanelScrollRect view instead of the scroll rect
    [SelectionBase, ExecuteAlways, RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    internal class UIPanelScrollRectView : UIBehaviour
    {
        [SerializeField]
        RectTransform m_Content;

        [SerializeField]
        float m_Elasticity = 0.1f;

        [SerializeField]
        ScrollRect.MovementType m_MovementType = ScrollRect.MovementType.Elastic;

        [SerializeField]
        bool m_Horizontal = true;

        [SerializeField]
        bool m_Vertical = true;

        [SerializeField]
        bool m_Inertia = true;

        [SerializeField]
        float m_DecelerationRate = 0.135f;

        [SerializeField]
        float m_ScrollSensitivity = 1.0f;

        [SerializeField]
        RectTransform m_Viewport;

        ScrollRect delegateScrollRect = null;

        public void Bind()
        {
            delegateScrollRect = gameObject.AddComponent<ScrollRect>();
            delegateScrollRect.content = m_Content;
            delegateScrollRect.horizontal = m_Horizontal;
            delegateScrollRect.vertical = m_Vertical;
            delegateScrollRect.movementType = m_MovementType;
            delegateScrollRect.elasticity = m_Elasticity;
            delegateScrollRect.inertia = m_Inertia;
            delegateScrollRect.viewport = m_Viewport;
            delegateScrollRect.onValueChanged.AddListener(Delegate_OnValueChanged);
        }

        public event Action<Vector2> OnScroll;

        public Vector2 ContentLocalPos
        {
            set
            {
                // Only applies while no ScrollRect exists; the content's z is kept.
                if (!delegateScrollRect)
                {
                    var _z = m_Content.localPosition.z;
                    m_Content.localPosition = new Vector3(value.x, value.y, _z);
                }
            }
        }

        public float ContentLocalPosV
        {
            set
            {
                // Keeps the current x and replaces y, with the same no-op once bound.
                ContentLocalPos = new Vector2(m_Content.localPosition.x, value);
            }
        }
        
        public void Delegate_OnValueChanged(Vector2 normalizedPos)
        {
            // The normalized position is ignored; listeners get the content's local position.
            OnScroll?.Invoke(m_Content.localPosition);
        }

        protected override void OnDestroy()
        {
            if (delegateScrollRect)
            {
                // Removes the listener so the ScrollRect stops calling into this component.
                delegateScrollRect.onValueChanged.RemoveListener(Delegate_OnValueChanged);
                delegateScrollRect = null;
            }
        }
    }
}
